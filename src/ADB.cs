using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEditor.Android.Adb;

namespace UnityEditor.Android
{
    /// <summary>
    /// The Android Debug Bridge of the SDK in use. The adb server is started once, before the
    /// first command whose output is read.
    /// </summary>
    internal class ADB
    {
        private static ADB s_Instance;

        private readonly string m_SDKRootDir;
        private bool m_ServerStarted;

        private ADB(string sdkRootDir)
        {
            m_SDKRootDir = sdkRootDir;
        }

        /// <summary>
        /// The ADB of the current SDK; a new one is made when the SDK location changes.
        /// </summary>
        public static ADB GetInstance()
        {
            var sdkRootDir = AndroidSDKTools.GetInstanceOrThrow().SDKRootDir;
            if (s_Instance == null || s_Instance.m_SDKRootDir != sdkRootDir)
                s_Instance = new ADB(sdkRootDir);
            return s_Instance;
        }

        public string GetADBPath()
        {
            return Path.Combine(m_SDKRootDir, "platform-tools", Utils.Exe("adb"));
        }

        public bool IsADBAvailable()
        {
            return File.Exists(GetADBPath());
        }

        /// <summary>
        /// Starts the adb server unless this instance already did. The server is started through
        /// ProgramAsShellExecute without redirection, so the daemon it leaves behind does not
        /// inherit the pipes of a command whose output is read to its end.
        /// </summary>
        public void StartServer()
        {
            if (m_ServerStarted)
                return;

            using (var program = new ProgramAsShellExecute())
            {
                program.Start(new ProcessStartInfo(GetADBPath(), "start-server") { UseShellExecute = false, CreateNoWindow = true });
                program.WaitForExit();
                if (program.ExitCode != 0)
                    throw new CommandInvokationFailure("Unable to start the adb server.", GetADBPath() + " start-server",
                        program.ExitCode, new string[0], new string[0]);
            }
            m_ServerStarted = true;
        }

        /// <summary>
        /// Runs adb with the given arguments, joined by spaces (callers quote where needed), and
        /// returns its standard output followed by its standard error.
        /// </summary>
        public string Run(string[] command, string errorMsg)
        {
            StartServer();
            return Command.Run(GetADBPath(), string.Join(" ", command), null, errorMsg);
        }

        /// <summary>
        /// The devices that `adb devices` lists, ready or not.
        /// </summary>
        public List<AdbDeviceState> Devices()
        {
            return AdbDeviceState.Parse(Run(new[] { "devices" }, "Unable to list connected devices."));
        }
    }
}
