/*
 * Holds helpers for the Android build: platform tool names, the export temp folder, signing
 * credentials and cached tool lookup. GetSigningInfo takes the player settings' keystore, or
 * creates a debug keystore with keytool through Command.Run. GetTool keeps one instance per root
 * folder, and GetToolOrBrowse wraps such a getter, asking once for a folder before it throws.
 * AndroidFileLocator expands wildcard paths, and AndroidComponentProperties parses
 * source.properties.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEditorInternal;
using UnityEditor.Utils;

namespace UnityEditor.Android
{
    internal static class Utils
    {
        public static bool IsWindows
        {
            get { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows); }
        }

        /// <summary>
        /// The suffix is added only on Windows, so "keytool" stays bare elsewhere.
        /// </summary>
        public static string Exe(string name)
        {
            return IsWindows ? name + ".exe" : name;
        }

        public static string Bat(string name)
        {
            return IsWindows ? name + ".bat" : name;
        }

        public static string HomeDirectory
        {
            get { return Environment.GetEnvironmentVariable(IsWindows ? "USERPROFILE" : "HOME"); }
        }

        public static string SevenZipPath
        {
            get { return Paths.Combine(EditorApplication.applicationContentsPath, "Tools", Exe("7za")); }
        }

        /// <summary>
        /// Where an exported project is built: Temp/gradleOut for Gradle, Temp/VisualStudioOut
        /// beside it for Visual Studio.
        /// </summary>
        public static string GetProjectExportTempPath(AndroidBuildSystem buildSystem)
        {
            // Every build system other than VisualStudio, Gradle included, uses gradleOut.
            var folder = buildSystem == AndroidBuildSystem.VisualStudio ? "VisualStudioOut" : "gradleOut";
            return Path.GetFullPath(Paths.Combine("Temp", folder));
        }

        /// <summary>
        /// The custom keystore chosen in the player settings, else the debug keystore in the home
        /// folder, which keytool creates when it is missing.
        /// </summary>
        public static void GetSigningInfo(AndroidJavaTools javaTools, AndroidSDKTools sdkTools, out string keystore, out string keystorePass, out string keyAlias, out string keyAliasPass)
        {
            if (PlayerSettings.Android.useCustomKeystore)
            {
                keystore = PlayerSettings.Android.GetAndroidKeystoreFullPath();
                keystorePass = PlayerSettings.Android.keystorePass;
                keyAlias = PlayerSettings.Android.keyaliasName;
                keyAliasPass = PlayerSettings.Android.keyaliasPass;
                // All out values are assigned before this check, but a missing custom keystore
                // throws instead of falling back to the debug one.
                if (!File.Exists(keystore))
                    throw new FileNotFoundException("Keystore not found: " + keystore);
                return;
            }

            keystore = Paths.Combine(HomeDirectory, ".android", "debug.keystore");
            keystorePass = "android";
            keyAlias = "androiddebugkey";
            keyAliasPass = "android";
            // An existing debug keystore is used as it is. keytool runs only when the file is
            // missing.
            if (File.Exists(keystore))
                return;

            // keytool needs the .android folder to exist. CreateDirectory does nothing when the
            // folder is already there.
            Directory.CreateDirectory(Path.GetDirectoryName(keystore));
            var keytool = Paths.Combine(javaTools.JavaDirectory, "bin", Exe("keytool"));
            // The key is valid for 10950 days, which is 30 years.
            var args = string.Format("-genkeypair -keystore \"{0}\" -storepass {1} -keypass {2} -alias {3} -dname \"CN=Android Debug,O=Android,C=US\" -keyalg RSA -keysize 2048 -validity 10950",
                keystore, keystorePass, keyAliasPass, keyAlias);
            // A non-zero keytool exit throws CommandInvokationFailure. The null folder makes it
            // run in the current directory.
            Command.Run(keytool, args, null, "Failed to create the debug keystore.");
        }

        /// <summary>
        /// The cached tool while it belongs to the root's folder, else a new one for that folder
        /// when it validates.
        /// </summary>
        internal static T GetTool<T>(ref T instance, AndroidRoot root, Func<T, string> directoryOf, Func<string, T> create) where T : class
        {
            var directory = root.GetRootDirectory();
            // A changed root folder replaces the cached tool. A failed validation stores null, so
            // the next call validates again.
            if (instance == null || directoryOf(instance) != directory)
                instance = root.Validate(directory) ? create(directory) : null;
            return instance;
        }

        /// <summary>
        /// The tool of the root's folder. When it is not found and a person is at the controls,
        /// the root asks for a folder; a chosen one is stored and tried.
        /// </summary>
        internal static T GetToolOrBrowse<T>(Func<T> getInstance, AndroidRoot root, Action<string> storePath, string notFoundMessage) where T : class
        {
            var tool = getInstance();
            // With no person at the controls, no panel opens and a missing tool throws at once.
            if (tool == null && InternalEditorUtility.isHumanControllingUs)
            {
                var directory = root.Browse(root.GetRootDirectory());
                // A cancelled or empty choice stores nothing, and the second lookup is skipped.
                if (!string.IsNullOrEmpty(directory))
                {
                    storePath(directory);
                    tool = getInstance();
                }
            }
            if (tool == null)
                throw new Exception(notFoundMessage);
            return tool;
        }
    }

    internal static class AndroidFileLocator
    {
        /// <summary>
        /// Existing paths that match the pattern, where '*' and '?' may stand in any segment, in
        /// ordinal order.
        /// </summary>
        public static string[] Find(string pattern)
        {
            var segments = pattern.Split('/', '\\');
            // A pattern that starts with a separator, like "/opt/sdk", splits into an empty first
            // segment, so the search starts at "/".
            var candidates = new[] { segments[0].Length == 0 ? "/" : segments[0] };
            for (var i = 1; i < segments.Length; i++)
            {
                var segment = segments[i];
                // Doubled or trailing separators give empty segments, which add nothing.
                if (segment.Length == 0)
                    continue;
                var next = new System.Collections.Generic.List<string>();
                foreach (var directory in candidates)
                {
                    // Candidates that are files or missing folders drop out here. So a wildcard
                    // match that is a file survives only at the last segment.
                    if (!Directory.Exists(directory))
                        continue;
                    if (segment.IndexOfAny(new[] { '*', '?' }) < 0)
                        next.Add(Path.Combine(directory, segment));
                    else
                        next.AddRange(Directory.GetFileSystemEntries(directory, segment));
                }
                candidates = next.ToArray();
            }
            var result = Array.FindAll(candidates, p => File.Exists(p) || Directory.Exists(p));
            // Ordinal order compares characters one by one, so "ndk/22.1" sorts before "ndk/9.0".
            Array.Sort(result, StringComparer.Ordinal);
            return result;
        }
    }

    /// <summary>
    /// The package description and revision from a component folder's source.properties.
    /// </summary>
    internal class AndroidComponentProperties
    {
        public string PackageDescription { get; private set; }
        public Version PackageRevision { get; private set; }

        public static AndroidComponentProperties Read(string directory)
        {
            var path = Path.Combine(directory, "source.properties");
            if (!File.Exists(path))
                return null;

            var result = new AndroidComponentProperties();
            foreach (var line in File.ReadAllLines(path))
            {
                var separator = line.IndexOf('=');
                if (separator < 0)
                    continue;
                // The line is split at the first '=', so the value may itself hold '='. A key seen
                // twice keeps its last value.
                var value = line.Substring(separator + 1).Trim();
                switch (line.Substring(0, separator).Trim())
                {
                    case "Pkg.Desc":
                        result.PackageDescription = value;
                        break;
                    case "Pkg.Revision":
                        // Version needs at least two parts, so "29" becomes 29.0 while "30.0.3" is
                        // parsed as it is. A non-numeric value throws.
                        result.PackageRevision = new Version(value.Contains(".") ? value : value + ".0");
                        break;
                }
            }
            return result;
        }
    }
}
