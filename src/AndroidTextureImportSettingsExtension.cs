/*
 * Adds an ETC2 fallback override popup below the default Android texture import settings and
 * writes the chosen value to every texture being edited.
 */
using System;
using UnityEditor.Modules;
using UnityEngine;

namespace UnityEditor.Android
{
    internal class AndroidTextureImportSettingsExtension : DefaultTextureImportSettingsExtension
    {
        readonly GUIContent overrideETC2Fallback = EditorGUIUtility.TrTextContent("Override ETC2 fallback");
        /// <summary>
        /// These labels are localised through TrTextContent.
        /// </summary>
        readonly GUIContent[] overrideETC2FallbackOptions =
        {
            EditorGUIUtility.TrTextContent("Use build settings"),
            EditorGUIUtility.TrTextContent("32-bit"),
            EditorGUIUtility.TrTextContent("16-bit"),
            EditorGUIUtility.TrTextContent("32-bit (half resolution)"),
        };

        public AndroidTextureImportSettingsExtension() { }

        public override void ShowImportSettings(Editor baseEditor, TextureImportPlatformSettings platformSettings)
        {
            base.ShowImportSettings(baseEditor, platformSettings);

            // The change check starts after the base settings are drawn, so edits made there do
            // not trigger the ETC2 write.
            EditorGUI.BeginChangeCheck();

            // A stored override missing from the value table falls back to 0 instead of -1.
            var selectedValue = Array.IndexOf(TextureImportPlatformSettings.kAndroidETC2FallbackOverrideValues, (int)platformSettings.androidETC2FallbackOverride);
            if (selectedValue < 0)
                selectedValue = 0;
            selectedValue = EditorGUILayout.IntPopup(
                    overrideETC2Fallback,
                    selectedValue,
                    overrideETC2FallbackOptions,
                    TextureImportPlatformSettings.kAndroidETC2FallbackOverrideValues);

            // Writes whenever the user picks a value, even the one the first texture has, and
            // applies it to every texture being edited.
            if (EditorGUI.EndChangeCheck())
            {
                // The popup result is used as an index into kAndroidETC2FallbackOverrideValues to
                // get the enum value that is applied.
                platformSettings.SetAndroidETC2FallbackOverrideForAll((AndroidETC2FallbackOverride)TextureImportPlatformSettings.kAndroidETC2FallbackOverrideValues[selectedValue]);
            }
        }
    }
}
