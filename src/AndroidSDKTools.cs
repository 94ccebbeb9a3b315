/*
 * Wraps the SDK, NDK and JDK that Android builds use, plus Gradle and msbuild helpers. Each tool
 * class keeps one instance in a static field that it passes by reference to Utils.GetTool along
 * with its current root. GetInstanceOrThrow goes through Utils.GetToolOrBrowse with a setter that
 * writes a path into the matching AndroidExternalToolsSettings root. Executable paths are built
 * from the root folder, a host tag and Utils.Exe or Utils.Bat. The sdkmanager listing and java
 * runs both go through Command.Run.
 */
using System.IO;
using UnityEngine;
using UnityEditor.Utils;

namespace UnityEditor.Android
{
    /// <summary>
    /// The Android SDK of the SDK root's folder and its sdkmanager.
    /// </summary>
    internal class AndroidSDKTools
    {
        /// <summary>
        /// The error text handed to GetToolOrBrowse when the SDK root does not give a usable
        /// instance.
        /// </summary>
        public const string SdkToolsNotFoundMessage = "Android SDK Tools were not found. Please install the Android SDK command-line tools or select another SDK folder.";

        private static AndroidSDKTools s_Instance;
        private readonly string m_SDKRoot;

        public string SDKRootDir
        {
            get { return m_SDKRoot; }
        }

        private AndroidSDKTools(string sdkRoot)
        {
            m_SDKRoot = sdkRoot;
        }

        /// <summary>
        /// Null unless the SDK root's folder validates.
        /// </summary>
        public static AndroidSDKTools GetInstance()
        {
            // Passes the cached field, the SDK root, a selector for the root an instance was made
            // from, and a factory for a new instance.
            return Utils.GetTool(ref s_Instance, AndroidSDKRoot.GetInstance(), t => t.m_SDKRoot, d => new AndroidSDKTools(d));
        }

        public static AndroidSDKTools GetInstanceOrThrow()
        {
            // The lambda stores a chosen folder as the SDK root setting.
            return Utils.GetToolOrBrowse(GetInstance, AndroidSDKRoot.GetInstance(), path => AndroidExternalToolsSettings.sdkRootPath = path, SdkToolsNotFoundMessage);
        }

        /// <summary>
        /// cmdline-tools/latest where its sdkmanager exists, else the legacy tools folder.
        /// </summary>
        public static string DetermineToolsLocation(string sdkRoot, bool logLocation)
        {
            var cmdlineTools = Paths.Combine(sdkRoot, "cmdline-tools", "latest");
            // For an SDK root /sdk this gives /sdk/cmdline-tools/latest when
            // /sdk/cmdline-tools/latest/bin holds the sdkmanager script, and /sdk/tools otherwise.
            var location = File.Exists(Paths.Combine(cmdlineTools, "bin", Utils.Bat("sdkmanager"))) ? cmdlineTools : Paths.Combine(sdkRoot, "tools");
            if (logLocation)
                Debug.Log("Using Android SDK tools at " + location);
            return location;
        }

        /// <summary>
        /// sdkmanager's table of installed and available packages, run with JAVA_HOME set to the
        /// JDK in use.
        /// </summary>
        public string ListComponentsVersions()
        {
            // The read lock is held across both the environment change and the sdkmanager run, and
            // is released when the using block ends.
            using (AndroidSDKToolsLock.AcquireReadLock())
            {
                var javaRoot = AndroidJavaRoot.GetInstance();
                // Set before Command.Run so that the sdkmanager process starts with it.
                javaRoot.SetEnvironmentVariable(javaRoot.GetRootDirectory());
                var sdkManager = Paths.Combine(DetermineToolsLocation(m_SDKRoot, false), "bin", Utils.Bat("sdkmanager"));
                // The SDK root is the working directory, and the error text is used if the command
                // fails.
                return Command.Run(sdkManager, "--list", m_SDKRoot, "Failed to list Android SDK components.");
            }
        }
    }

    /// <summary>
    /// The NDK of the NDK root's folder and the paths of its compilers and binary tools.
    /// </summary>
    internal class AndroidNDKTools
    {
        public const string NdkNotFoundMessage = "Android NDK r19 was not found. Please install it or select the NDK folder in the external tools settings.";

        private static AndroidNDKTools s_Instance;
        private readonly string m_NDKRoot;

        private AndroidNDKTools(string ndkRoot)
        {
            m_NDKRoot = ndkRoot;
        }

        public static AndroidNDKTools GetInstance()
        {
            return Utils.GetTool(ref s_Instance, AndroidNDKRoot.GetInstance(), t => t.m_NDKRoot, d => new AndroidNDKTools(d));
        }

        public static AndroidNDKTools GetInstanceOrThrow()
        {
            return Utils.GetToolOrBrowse(GetInstance, AndroidNDKRoot.GetInstance(), path => AndroidExternalToolsSettings.ndkRootPath = path, NdkNotFoundMessage);
        }

        /// <summary>
        /// Windows is checked first, then the macOS editor; every other host gets the Linux tag.
        /// </summary>
        private static string HostTag
        {
            get
            {
                if (Utils.IsWindows)
                    return "windows-x86_64";
                return Application.platform == RuntimePlatform.OSXEditor ? "darwin-x86_64" : "linux-x86_64";
            }
        }

        private string LlvmBinary(string name)
        {
            // For example <ndk>/toolchains/llvm/prebuilt/linux-x86_64/bin/clang on a Linux host.
            return Paths.Combine(m_NDKRoot, "toolchains", "llvm", "prebuilt", HostTag, "bin", Utils.Exe(name));
        }

        public string Clang
        {
            get { return LlvmBinary("clang"); }
        }

        public string SymbolizerPath
        {
            get { return LlvmBinary("llvm-symbolizer"); }
        }

        public string GetGCCBinary(string name, AndroidTargetDeviceType deviceType)
        {
            // Builds <ndk>/toolchains/<NDKToolchain>-4.9/prebuilt/<host>/bin/<NDKBinPrefix>-<name>
            // from the device type's toolchain and prefix.
            return Paths.Combine(m_NDKRoot, "toolchains", deviceType.NDKToolchain + "-4.9", "prebuilt", HostTag, "bin", Utils.Exe(deviceType.NDKBinPrefix + "-" + name));
        }
    }

    /// <summary>
    /// The JDK of the Java root's folder, and java runs with the preferred heap size.
    /// </summary>
    internal class AndroidJavaTools
    {
        public const string JdkNotFoundMessage = "Java Development Kit (JDK) 8 was not found. Please install it or select the JDK folder in the external tools settings.";
        /// <summary>
        /// EditorPrefs key under which the heap size is stored across editor sessions.
        /// </summary>
        private const string kMaxHeapSizeKey = "JVMMaxHeapSize";

        private static AndroidJavaTools s_Instance;
        private readonly string m_JavaRoot;

        public string JavaDirectory
        {
            get { return m_JavaRoot; }
        }

        private AndroidJavaTools(string javaRoot)
        {
            m_JavaRoot = javaRoot;
        }

        public static AndroidJavaTools GetInstance()
        {
            return Utils.GetTool(ref s_Instance, AndroidJavaRoot.GetInstance(), t => t.m_JavaRoot, d => new AndroidJavaTools(d));
        }

        public static AndroidJavaTools GetInstanceOrThrow()
        {
            return Utils.GetToolOrBrowse(GetInstance, AndroidJavaRoot.GetInstance(), path => AndroidExternalToolsSettings.jdkRootPath = path, JdkNotFoundMessage);
        }

        /// <summary>
        /// Maximum JVM heap in megabytes.
        /// </summary>
        public static int PreferredHeapSizeForJVM
        {
            // 4096 MB when the preference was never set.
            get { return EditorPrefs.GetInt(kMaxHeapSizeKey, 4096); }
            set { EditorPrefs.SetInt(kMaxHeapSizeKey, value); }
        }

        /// <summary>
        /// Runs java with the given arguments; progress gets each output line.
        /// </summary>
        public string RunJava(string args, string workingDir, System.Action<string> progress, string error)
        {
            // The heap flag comes before the caller's arguments. With the default size and "-jar
            // x.jar" the arguments become "-Xmx4096M -jar x.jar".
            var output = Command.Run(Paths.Combine(m_JavaRoot, "bin", Utils.Exe("java")),
                string.Format("-Xmx{0}M {1}", PreferredHeapSizeForJVM, args), workingDir, error);
            if (progress != null)
            {
                // Lines reach progress only after java has exited, because Command.Run returns the
                // whole output. Splitting on both \n and \r drops the empty pieces between them.
                foreach (var line in output.Split(new[] { '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries))
                    progress(line);
            }
            return output;
        }
    }

    internal static class GradleWrapper
    {
        public static bool StopDaemonsOnExit
        {
            // Defaults to true when the preference was never set.
            get { return EditorPrefs.GetBool("GradleStopDaemonsOnExit", true); }
            set { EditorPrefs.SetBool("GradleStopDaemonsOnExit", value); }
        }
    }

    internal class VisualStudioAndroidSDKTools
    {
        /// <summary>
        /// The msbuild found on PATH.
        /// </summary>
        public string GetMSBuildFilePath()
        {
            var name = Utils.Exe("msbuild");
            // An unset PATH is read as an empty string, which yields one empty entry and so falls
            // through to the exception.
            foreach (var directory in (System.Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            {
                var path = Path.Combine(directory, name);
                // Empty PATH entries are skipped, and the first directory holding the file wins in
                // PATH order.
                if (directory.Length > 0 && File.Exists(path))
                    return path;
            }
            throw new FileNotFoundException("MSBuild was not found on PATH.");
        }
    }
}
