// Stands in for the host editor: the immediate-mode GUI calls and the texture import settings
// that the Android import extension draws. Nothing is drawn; a popup answers what the driver queued.
using System.Collections.Generic;
using UnityEditor.Modules;
using UnityEngine;

namespace UnityEngine
{
    public class GUIContent
    {
        public string text;
        public string tooltip;
        public GUIContent() : this("") { }
        public GUIContent(string text, string tooltip = "") { this.text = text; this.tooltip = tooltip; }
        public override string ToString() => text;
    }
}

namespace UnityEditor
{
    /// <summary>The inspector that hosts an extension's GUI.</summary>
    public class Editor
    {
    }

    public static class EditorGUIUtility
    {
        public static GUIContent TrTextContent(string text) => new GUIContent(text);
    }

    public static class EditorGUI
    {
        static readonly Stack<bool> s_Changed = new Stack<bool>();

        public static void BeginChangeCheck() => s_Changed.Push(false);

        /// <summary>Whether a control's value changed since the matching BeginChangeCheck.</summary>
        public static bool EndChangeCheck()
        {
            var changed = s_Changed.Count > 0 && s_Changed.Pop();
            if (changed)
                MarkChanged(); // an enclosing check sees the change too
            return changed;
        }

        internal static void MarkChanged()
        {
            if (s_Changed.Count > 0)
            {
                s_Changed.Pop();
                s_Changed.Push(true);
            }
        }
    }

    public static class EditorGUILayout
    {
        /// <summary>The values the user picks in the next popups.</summary>
        public static readonly Queue<int> PopupChoices = new Queue<int>();

        public static int IntPopup(GUIContent label, int selectedValue, GUIContent[] displayedOptions, int[] optionValues)
        {
            if (PopupChoices.Count == 0)
                return selectedValue;
            // A pick from the menu is a change, even of the value shown.
            EditorGUI.MarkChanged();
            return PopupChoices.Dequeue();
        }
    }

    /// <summary>The import settings of the textures being edited for one platform.</summary>
    public class TextureImportPlatformSettings
    {
        public static readonly int[] kAndroidETC2FallbackOverrideValues =
        {
            (int)AndroidETC2FallbackOverride.UseBuildSettings,
            (int)AndroidETC2FallbackOverride.Quality32Bit,
            (int)AndroidETC2FallbackOverride.Quality16Bit,
            (int)AndroidETC2FallbackOverride.Quality32BitDownscaled,
        };

        /// <summary>The first texture's override, which the popup shows.</summary>
        public AndroidETC2FallbackOverride androidETC2FallbackOverride { get; set; }
        /// <summary>The overrides of the other textures edited with the first.</summary>
        public AndroidETC2FallbackOverride[] othersETC2FallbackOverride { get; set; } = new AndroidETC2FallbackOverride[0];

        public void SetAndroidETC2FallbackOverrideForAll(AndroidETC2FallbackOverride value)
        {
            androidETC2FallbackOverride = value;
            System.Array.Fill(othersETC2FallbackOverride, value);
        }
    }
}

namespace UnityEditor.Modules
{
    public class DefaultTextureImportSettingsExtension : ITextureImportSettingsExtension
    {
        /// <summary>The common settings; the stand-in shows nothing.</summary>
        public virtual void ShowImportSettings(Editor baseEditor, TextureImportPlatformSettings platformSettings)
        {
        }
    }
}
