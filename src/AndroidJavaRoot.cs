/*
 * Locates and checks the Java Development Kit as the AndroidRoot singleton for the JDK. The
 * default is an OpenJDK folder, taken from an artifacts directory above the editor when present
 * and from the Android playback engine otherwise. Guessing tries JAVA_HOME first. On Windows it
 * then tries a registry entry and a Program Files pattern; elsewhere it tries a fixed list of
 * macOS and Linux paths. Validation requires bin/java and bin/javac and then runs java -version,
 * accepting only a 64-bit Java 8.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEditorInternal;
using UnityEditor.Utils;


namespace UnityEditor.Android
{
    internal class AndroidJavaRoot : AndroidRoot
    {
        private static AndroidJavaRoot s_Instance;

        public override string Name
        {
            get { return "Java Development Kit (JDK)"; }
        }

        public override string ShortName
        {
            get { return "JDK"; }
        }

        public override Version RequiredVersion
        {
            get { return k_version; }
        }

        /// <summary>
        /// Fixed display string; RequiredVersion reports k_version (1.8.0) instead.
        /// </summary>
        public string Version
        {
            get { return "1.8.0_152"; }
        }

        protected override string EmbeddedPreferenceKey
        {
            get { return "JdkUseEmbedded"; }
        }

        protected override string DirectoryPreferenceKey
        {
            get { return "JdkPath"; }
        }

        protected override string BrowseErrorMessageDetails
        {
            get { return "Android development requires JDK 8 (1.8) 64-bit. Having Java Runtime Environment (JRE) installed is not sufficient."; }
        }

        protected override string EnvironmentVarName
        {
            get { return "JAVA_HOME"; }
        }

        public static AndroidJavaRoot GetInstance()
        {
            return s_Instance ?? (s_Instance = new AndroidJavaRoot());
        }

        private AndroidJavaRoot() {}

        internal override string GetDefaultDirectory()
        {
            // Goes three directory levels up from the editor application path before looking for
            // artifacts/OpenJDK.
            var unityDir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(EditorApplication.applicationPath)));
            var artifactsDir = Paths.Combine(new[] { unityDir, "artifacts", "OpenJDK" });
            if (Directory.Exists(artifactsDir))
                return artifactsDir;
            return Path.Combine(BuildPipeline.GetPlaybackEngineDirectory(BuildTarget.Android, BuildOptions.None), "OpenJDK");
        }

        protected override string GuessDirectory()
        {
            // JAVA_HOME wins when set and valid; an unset variable gives null, which simply fails
            // validation.
            var result = Environment.GetEnvironmentVariable(EnvironmentVarName);
            if (Validate(result))
                return result;

            string[] locations;
            if (Utils.IsWindows)
            {
                // Reads JavaHome from the registry key for version 1.8, with an empty string when
                // missing, which fails validation.
                result = RegistryUtil.GetRegistryStringValue(@"SOFTWARE\JavaSoft\Java Development Kit\1.8", "JavaHome", string.Empty, RegistryView.Default);
                if (Validate(result))
                    return result;
                // Wildcard pattern expanded by AndroidFileLocator, for example every jdk* folder
                // inside each Java* folder under Program Files.
                locations = new[] {Environment.GetEnvironmentVariable("ProgramFiles") + "\\Java*\\jdk*\\"};
            }
            else
            {
                // Candidates in priority order; wildcard entries may expand to several folders.
                locations = new[]
                {
                    "/System/Library/Frameworks/JavaVM.framework/Versions/CurrentJDK/Home/",
                    "/System/Library/Frameworks/JavaVM.framework/Versions/Current/Home/",
                    "/Library/Java/JavaVirtualMachines/*/Contents/Home/",
                    "/System/Library/Java/JavaVirtualMachines/*/Contents/Home/",
                    "/System/Library/Frameworks/JavaVM.framework/Versions/*/Home/",
                    "/usr/lib/jvm/default-java",
                    "/etc/alternatives/java_sdk",
                    "/usr/lib/jvm/java",
                    "/usr/lib/jvm/*/",
                    "/opt/java*"
                };
            }

            // Patterns are expanded lazily in list order and the first candidate passing Validate
            // is taken, so each candidate tried runs java -version until one succeeds.
            result = locations.SelectMany(AndroidFileLocator.Find).FirstOrDefault(Validate);

            // Empty, not null, when nothing is found.
            return result ?? string.Empty;
        }

        public override string ValidateWithErrorMessage(string directory)
        {
            var result = base.ValidateWithErrorMessage(directory);
            if (!string.IsNullOrEmpty(result))
                return result;
            var java = Paths.Combine(new[] {directory, "bin", Utils.Exe("java")});
            var javac = Paths.Combine(new[] {directory, "bin", Utils.Exe("javac")});
            // Missing either executable reports the JDK as not found, so a runtime without javac
            // fails here.
            return !File.Exists(java) || !File.Exists(javac) ? "Unable to detect " + ShortName + " in the selected directory." : ValidateJavaVersion(java);
        }

        private static string ValidateJavaVersion(string javaExecutable)
        {
            try
            {
                var versionString = Command.Run(javaExecutable, "-version", "", "Failed to determine java version");
                if (string.IsNullOrEmpty(versionString)) return "Unable to detect Java version.";

                // Legacy 1.x version strings are tried first: version "1.8.0_152" gives 8.
                var olderVersionRegex = new Regex("version \"1.(\\d+)", RegexOptions.Multiline);
                var newerVersionRegex = new Regex("version \"(\\d+)", RegexOptions.Multiline);

                var majorVersion = 0;
                var olderMatch = olderVersionRegex.Match(versionString);
                if (olderMatch.Success)
                {
                    majorVersion = System.Convert.ToInt32(olderMatch.Groups[1].Value);
                }
                else
                {
                    // Otherwise the leading number is used: version "9.0.4" gives 9, which is then
                    // rejected.
                    var newerMatch = newerVersionRegex.Match(versionString);
                    if (newerMatch.Success)
                    {
                        majorVersion = System.Convert.ToInt32(newerMatch.Groups[1].Value);
                    }
                }

                // Only major version 8 with 64-Bit in the output passes; anything else, including
                // no match (0), yields an incompatibility message.
                if (majorVersion == 8 && versionString.Contains("64-Bit"))
                    return null;

                return string.Format("Incompatible Java version '{0}'.", majorVersion);
            }
            catch
            {
                // Any exception, from running the command or converting the number, becomes this
                // message.
                return "Failed to detect Java version.";
            }
        }

        private static readonly Version k_version = new Version(1, 8, 0);
    }
}
