/*
 * Locates and checks the Android NDK as the AndroidRoot singleton for it, requiring package
 * revision 19.0.5232133. The default is ndk/builds under the editor's embedded Android directory
 * if that validates, otherwise the NDK folder of the Android playback engine. Guessing reads
 * ANDROID_NDK_HOME and then ANDROID_NDK_ROOT. Validation reads the package properties in the
 * chosen directory and compares description and revision, and an EditorPrefs switch skips every
 * check.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using UnityEditorInternal;
using UnityEditor.Utils;
using UnityEngine;

namespace UnityEditor.Android
{
    internal class AndroidNDKRoot : AndroidRoot
    {
        private static readonly Version k_PackageRevision = new Version(19, 0, 5232133);
        private const string k_Version = "r19";
        private const string k_PackageDescription = "Android NDK";
        private static AndroidNDKRoot s_Instance;

        public string VersionString
        {
            get { return "r19 (64-bit)"; }
        }

        public override string Name
        {
            get { return k_PackageDescription; }
        }

        public override string ShortName
        {
            get { return "NDK"; }
        }

        public override Version RequiredVersion
        {
            get { return k_PackageRevision; }
        }

        protected override string DirectoryPreferenceKey
        {
            get { return "AndroidNdkRootR19"; }
        }

        protected override string EnvironmentVarName
        {
            get { return "ANDROID_NDK_ROOT"; }
        }

        protected override string EmbeddedPreferenceKey
        {
            get { return "NdkUseEmbedded"; }
        }

        public static AndroidNDKRoot GetInstance()
        {
            return s_Instance ?? (s_Instance = new AndroidNDKRoot());
        }

        private AndroidNDKRoot() {}

        internal override string GetDefaultDirectory()
        {
            // Checked with Validate, so an embedded NDK of another revision falls through to the
            // playback engine path, which is returned without being checked.
            var result = Paths.ConvertSeparatorsToUnity(Paths.Combine(new[] {GetEmbeddedDirectory(), "ndk/builds"}));
            if (Validate(result))
                return result;
            return Path.Combine(BuildPipeline.GetPlaybackEngineDirectory(BuildTarget.Android, BuildOptions.None), ShortName).Replace('\\', '/');
        }

        protected override string GuessDirectory()
        {
            // ANDROID_NDK_HOME is tried before EnvironmentVarName; the first valid one wins.
            foreach(var v in new[] { "ANDROID_NDK_HOME", EnvironmentVarName })
            {
                var result = Environment.GetEnvironmentVariable(v);
                if (Validate(result))
                    return result;
            }
            return string.Empty;
        }

        public override string ValidateWithErrorMessage(string directory)
        {
            // When this preference is set, any directory, even null or nonexistent, is accepted.
            if (EditorPrefs.GetBool("NdkDisableSettingValidation"))
            {
                Debug.LogWarning("You have disabled NDK validation. This is not supported, continue at your own risk!");
                return null;
            }

            var result = base.ValidateWithErrorMessage(directory);
            if (!string.IsNullOrEmpty(result))
                return result;
            // A null result means no readable package properties; that case is handled through
            // RELEASE.TXT below.
            var componentProperties = AndroidComponentProperties.Read(directory);
            if (componentProperties == null)
            {
                // Without the package properties, try to recognize the NDK
                // version from the first line of RELEASE.TXT.

                try
                {
                    var releaseTextPath = Path.Combine(directory, "RELEASE.TXT");
                    using (var releaseTextFile = File.OpenText(releaseTextPath))
                    {
                        var line = releaseTextFile.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            // A first line such as r16b matches, giving: NDK r16b detected. Unity
                            // requires NDK r19 (64-bit) (19.0.5232133).
                            var versionRegExp = new Regex("^r(\\d)+[a-z]?");
                            if (versionRegExp.IsMatch(line))
                                return string.Format("{0} {1} detected. Unity requires {2} {3} ({4}).",
                                    ShortName, line, ShortName,
                                    VersionString, k_PackageRevision);
                        }
                    }
                }
                catch
                {}

                // Also reached when RELEASE.TXT is missing, unreadable, empty or unrecognised,
                // because the catch above swallows file errors.
                return "Unable to detect " + ShortName + " in the selected directory.";
            }
            // A properties file from another package fails the description check.
            if (componentProperties.PackageDescription != k_PackageDescription)
                return "Unable to detect " + ShortName + " in the selected directory.";
            // The revision must match exactly, so 19.0.5232134 is rejected just like older ones.
            if (componentProperties.PackageRevision != k_PackageRevision)
                return string.Format("{0} {1} detected. Unity requires {2} {3} ({4}).",
                    ShortName, componentProperties.PackageRevision, ShortName,
                    VersionString, k_PackageRevision);
            return null;
        }
    }
}
