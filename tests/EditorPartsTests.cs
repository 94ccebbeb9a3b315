/*
 * Drives two Android editor hooks reached through ModuleManager: the texture import extension's
 * ETC2 fallback popup, and the build post-processor's PrepareForBuild, which turns a Gradle
 * application template into a library template. Popup and dialog answers are queued on
 * EditorGUILayout and EditorUtility before the call that uses them, and the dialogs that were
 * shown are read back afterwards. The template path is relative, so it lands in the per-test
 * project folder that the base class makes the working directory.
 */
using System.IO;
using UnityEditor;
using UnityEditor.Build;
using UnityEditor.Modules;
using Xunit;

namespace AndroidExtensions.Tests
{
    /// <summary>The texture import extension and the Gradle template upgrade, as the editor reaches them.</summary>
    public class EditorPartsTests : EditorTestBase
    {
        const string Template = "Assets/Plugins/Android/mainTemplate.gradle";
        /// <summary>
        /// An application-style template with the application plugin, an applicationId placeholder
        /// and a bundle block; the upgrade test checks that all three are gone and that a
        /// consumerProguardFiles line appears.
        /// </summary>
        const string ApplicationTemplate = "apply plugin: 'com.android.application'\n\nandroid {\n    defaultConfig {\n        applicationId '**APPLICATIONID**'\n    }\n    bundle {\n        language { enableSplit = false }\n    }\n}\n";

        [Fact]
        public void Etc2FallbackPopupChangesTheOverrideOnlyWhenAChoiceIsMade()
        {
            var extension = ModuleManager.GetTextureImportSettingsExtension(BuildTarget.Android);
            var settings = new TextureImportPlatformSettings { androidETC2FallbackOverride = AndroidETC2FallbackOverride.Quality16Bit };

            // No popup choice is queued, so the override must keep its starting value.
            extension.ShowImportSettings(new Editor(), settings);
            Assert.Equal(AndroidETC2FallbackOverride.Quality16Bit, settings.androidETC2FallbackOverride);

            // The popup returns this queued int, and the extension stores it back as the enum,
            // hence the cast.
            EditorGUILayout.PopupChoices.Enqueue((int)AndroidETC2FallbackOverride.Quality32BitDownscaled);
            extension.ShowImportSettings(new Editor(), settings);
            Assert.Equal(AndroidETC2FallbackOverride.Quality32BitDownscaled, settings.androidETC2FallbackOverride);

            // Several textures with differing overrides all take the value the first one has.
            settings.othersETC2FallbackOverride = new[] { AndroidETC2FallbackOverride.Quality32Bit };
            EditorGUILayout.PopupChoices.Enqueue((int)AndroidETC2FallbackOverride.Quality32BitDownscaled);
            extension.ShowImportSettings(new Editor(), settings);
            Assert.Equal(new[] { AndroidETC2FallbackOverride.Quality32BitDownscaled }, settings.othersETC2FallbackOverride);
        }

        /// <summary>
        /// Runs the Android post-processor's build preparation, where the template check and its
        /// dialog take place.
        /// </summary>
        static void Prepare() =>
            ModuleManager.GetBuildPostProcessor(BuildTargetGroup.Android, BuildTarget.Android).PrepareForBuild(BuildOptions.None, BuildTarget.Android);

        static void WriteTemplate(string contents)
        {
            // The Assets/Plugins/Android folders do not exist in a fresh project folder, so they
            // are created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Template));
            File.WriteAllText(Template, contents);
        }

        [Fact]
        public void ApplicationTemplateIsUpgradedToALibraryOnceAgreed()
        {
            WriteTemplate(ApplicationTemplate);

            Prepare();

            var upgraded = File.ReadAllText(Template);
            // No dialog answer was queued, yet the upgrade still went ahead; exactly one dialog
            // must have been shown.
            Assert.Single(EditorUtility.ShownDialogs);
            Assert.Contains("apply plugin: 'com.android.library'", upgraded);
            Assert.DoesNotContain("com.android.application", upgraded);
            Assert.DoesNotContain("**APPLICATIONID**", upgraded);
            Assert.DoesNotContain("bundle {", upgraded);
            Assert.Contains("consumerProguardFiles 'proguard-unity.txt'**USER_PROGUARD**", upgraded);
        }

        [Fact]
        public void RefusedUpgradeStopsTheBuildAndLeavesTheTemplate()
        {
            WriteTemplate(ApplicationTemplate);
            // A false answer declines the upgrade dialog.
            EditorUtility.DialogAnswers.Enqueue(false);

            var e = Assert.Throws<BuildFailedException>(Prepare);

            Assert.Contains("Gradle template not upgraded", e.Message);
            // The declined upgrade must leave the file exactly as written.
            Assert.Equal(ApplicationTemplate, File.ReadAllText(Template));
        }

        [Fact]
        public void LibraryTemplateIsLeftAloneWithoutAsking()
        {
            const string library = "apply plugin: 'com.android.library'\n";
            WriteTemplate(library);

            Prepare();

            // A template that already uses the library plugin gets no dialog and no rewrite.
            Assert.Empty(EditorUtility.ShownDialogs);
            Assert.Equal(library, File.ReadAllText(Template));
        }
    }
}
