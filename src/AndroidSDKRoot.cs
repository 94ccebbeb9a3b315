/*
 * Finds and checks the Android SDK directory for the editor as a lazily created singleton,
 * supplying its names, preference keys and environment variable to the shared AndroidRoot logic.
 * The default is the embedded SDK when it validates, otherwise an SDK folder under the Android
 * playback engine directory. Guessing tries environment variables first, then the registry,
 * LOCALAPPDATA and the Program Files folders on Windows, or the home directory elsewhere. A
 * directory passes validation only if the base checks pass and an sdkmanager script is present.
 */
using System;
using System.Linq;
using System.IO;
using UnityEditor.Utils;
using Paths = UnityEditor.Utils.Paths;

namespace UnityEditor.Android
{
    internal class AndroidSDKRoot : AndroidRoot
    {
        private static AndroidSDKRoot s_Instance;

        public override string Name { get { return "Android SDK"; } }
        public override string ShortName { get { return "SDK"; } }
        protected override string DirectoryPreferenceKey { get { return "AndroidSdkRoot"; } }
        protected override string EnvironmentVarName { get { return "ANDROID_SDK_ROOT"; } }
        protected override string EmbeddedPreferenceKey { get { return "SdkUseEmbedded"; } }

        public static AndroidSDKRoot GetInstance()
        {
            return s_Instance ?? (s_Instance = new AndroidSDKRoot());
        }

        /// <summary>
        /// The constructor is private, so the single instance comes only from GetInstance.
        /// </summary>
        AndroidSDKRoot()
        {
        }

        internal override string GetDefaultDirectory()
        {
            // The embedded location is the embedded directory plus sdk/builds, with separators
            // converted to Unity's style.
            var embeddedPath = Paths.ConvertSeparatorsToUnity(Paths.Combine(GetEmbeddedDirectory(), "sdk/builds"));

            if (Validate(embeddedPath))
                return embeddedPath;

            // This fallback is returned whether or not it validates.
            return Path.Combine(BuildPipeline.GetPlaybackEngineDirectory(BuildTarget.Android, BuildOptions.None), ShortName);
        }

        protected override string GuessDirectory()
        {
            // check on ANDROID_SDK_ROOT environment variable
            string sdkPath = Environment.GetEnvironmentVariable(EnvironmentVarName);
            // ANDROID_SDK_ROOT is tried before ANDROID_HOME, so it wins when both point at valid
            // SDKs.
            if (Validate(sdkPath))
                return sdkPath;

            // check on ANDROID_HOME environment variable as fallback, it is deprecated
            sdkPath = Environment.GetEnvironmentVariable("ANDROID_HOME");
            if (Validate(sdkPath))
                return sdkPath;

            // Not all Android Studio versions write their install location into the registry, but some do.  Try it first.
            if (Utils.IsWindows)
            {
                // Check 32- and 64-bit entries, both, in the registry.  Android Studio sets either of these per OS arch.
                var studioRegistry = UnityEditorInternal.RegistryUtil.GetRegistryStringValue(
                    @"SOFTWARE\Android SDK Tools", "Path", string.Empty, UnityEditorInternal.RegistryView.Default);
                if (Validate(studioRegistry))
                    return studioRegistry;

                // The same key is then read through the 32-bit registry view.
                studioRegistry = UnityEditorInternal.RegistryUtil.GetRegistryStringValue(
                    @"SOFTWARE\Android SDK Tools", "Path", string.Empty, UnityEditorInternal.RegistryView._32);
                if (Validate(studioRegistry))
                    return studioRegistry;

                // SDK installer usually puts it in %LOCALAPPDATA%
                var localDir = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                // LOCALAPPDATA\Android\sdk is only checked when the variable names an existing
                // directory.
                if (!string.IsNullOrEmpty(localDir) && Directory.Exists(localDir))
                {
                    sdkPath = Paths.Combine(localDir, "Android", "sdk");
                    if (Validate(sdkPath))
                        return sdkPath;
                }

                var directory = Environment.GetEnvironmentVariable("ProgramFiles");
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    // Program Files is scanned before Program Files (x86), and the first valid
                    // match is returned.
                    sdkPath = GuessDirectory(directory);
                    if (!string.IsNullOrEmpty(sdkPath))
                        return sdkPath;
                }

                directory = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    sdkPath = GuessDirectory(directory);
                    if (!string.IsNullOrEmpty(sdkPath))
                        return sdkPath;
                }
            }
            else
            {
                // Typical installation puts SDK into $HOME/Library/Android/sdk
                var userDir = Environment.GetEnvironmentVariable("HOME");
                // The fixed Library/Android/sdk path is checked before a scan of the home
                // directory's top-level folders.
                if (!string.IsNullOrEmpty(userDir) && Directory.Exists(userDir))
                {
                    sdkPath = Paths.Combine(userDir, "Library", "Android", "sdk");
                    if (Validate(sdkPath))
                        return sdkPath;

                    sdkPath = GuessDirectory(userDir);
                    if (!string.IsNullOrEmpty(sdkPath))
                        return sdkPath;
                }
            }

            // An empty string, not null, means nothing was found.
            return string.Empty;
        }

        private string GuessDirectory(string directory)
        {
            // Only direct subfolders whose names contain "ndroid" are considered, which covers
            // both "Android" and "android". The first one that validates wins, and GetDirectories
            // does not promise an order.
            var directories = Directory.GetDirectories(directory, "*ndroid*");
            return directories.FirstOrDefault(Validate) ?? string.Empty;
        }

        public override string ValidateWithErrorMessage(string directory)
        {
            // Base validation runs first, and its message is returned unchanged if it fails.
            var baseErrorMessage = base.ValidateWithErrorMessage(directory);
            if (!string.IsNullOrEmpty(baseErrorMessage))
                return baseErrorMessage;

            // An SDK is accepted only if sdkmanager exists under bin in the tools location derived
            // from the directory.
            var sdkManagerPath = Paths.Combine(AndroidSDKTools.DetermineToolsLocation(directory, false), "bin", Utils.Bat("sdkmanager"));
            if (File.Exists(sdkManagerPath))
                return null;

            // The message names the full path that was checked.
            return "Unable to detect " + ShortName + " in the selected directory. " + sdkManagerPath + " does not exist. " + AndroidSDKTools.SdkToolsNotFoundMessage;
        }
    }
}
