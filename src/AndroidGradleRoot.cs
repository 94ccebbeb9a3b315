/*
 * Describes where the Gradle distribution lives, as the AndroidRoot singleton for Gradle. The
 * default location is the gradle folder under the Android build tools, and there is no guessed
 * location and no environment variable. A directory passes validation only when its lib folder
 * holds exactly one gradle-launcher jar.
 */
using System;
using System.IO;
using UnityEditor.Utils;

namespace UnityEditor.Android
{
    internal class AndroidGradleRoot : AndroidRoot
    {
        private static AndroidGradleRoot s_Instance;

        public override string Name
        {
            get { return "Android Gradle"; }
        }

        public override string ShortName
        {
            get { return "Gradle"; }
        }

        protected override string EmbeddedPreferenceKey
        {
            get { return "GradleUseEmbedded"; }
        }

        protected override string DirectoryPreferenceKey
        {
            get { return "GradlePath"; }
        }

        protected override string EnvironmentVarName
        {
            get { return null; }
        }

        public static AndroidGradleRoot GetInstance()
        {
            return s_Instance ?? (s_Instance = new AndroidGradleRoot());
        }

        private AndroidGradleRoot() {}

        internal override string GetDefaultDirectory()
        {
            // ShortName lowercased gives the folder name gradle; backslashes become forward
            // slashes.
            return Paths.Combine(new[] {BuildPipeline.GetBuildToolsDirectory(BuildTarget.Android), ShortName.ToLower()}).Replace("\\", "/");
        }

        protected override string GuessDirectory()
        {
            // With no guess, GetRootDirectory returns null when embedded mode is off and no custom
            // directory is set.
            return null;
        }

        public override string ValidateWithErrorMessage(string directory)
        {
            var result = base.ValidateWithErrorMessage(directory);
            if (!string.IsNullOrEmpty(result))
                return result;
            var launchJarPath = GetGradleLaunchJarPath(directory);
            return string.IsNullOrEmpty(launchJarPath) ? "Unable to detect " + ShortName + " in the selected directory." : null;
        }

        internal static string GetGradleLaunchJarPath(string directory)
        {
            var libDirectory = Paths.Combine(new[] { directory, "lib" });
            var result = AndroidFileLocator.Find(Path.Combine(libDirectory, "gradle-launcher-*.jar"));
            // Zero or several matching jars both give null, which validation reports as Gradle not
            // detected.
            return result.Length == 1 ? result[0] : null;
        }
    }
}
