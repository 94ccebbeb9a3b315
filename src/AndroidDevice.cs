using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEditor.Android.Adb;

namespace UnityEditor.Android
{
    /// <summary>
    /// One device seen through adb. Nothing is cached here: every value is queried again when it
    /// is read.
    /// </summary>
    internal class AndroidDevice
    {
        private static readonly Regex s_GLESLine = new Regex(@"^\s*GLES:.*?OpenGL ES(?:-CM)? (\d+)\.(\d+)", RegexOptions.Multiline);

        private readonly ADB m_ADB;
        private readonly string m_DeviceId;

        /// <summary>
        /// The CPU types a build can target, in the order builds go through them.
        /// </summary>
        public static AndroidTargetDeviceType[] DeviceTypes { get; } = { new AndroidTargetDeviceARM64() };

        public AndroidDevice(ADB adb, string id)
        {
            m_ADB = adb;
            m_DeviceId = id;
        }

        public string Id
        {
            get { return m_DeviceId; }
        }

        public AndroidDeviceProperties Properties
        {
            get { return new AndroidDeviceProperties(Exec(new[] { "shell", "getprop" }, "Unable to read the properties of device " + m_DeviceId + ".")); }
        }

        public string Model
        {
            get { return Properties["ro.product.model"]; }
        }

        /// <summary>
        /// One line such as "Google Pixel 3 (id), Android 10 (API 29), arm64-v8a".
        /// </summary>
        public string Describe()
        {
            var properties = Properties;
            var abi = properties["ro.product.cpu.abilist"];
            if (abi.Length == 0)
                abi = properties["ro.product.cpu.abi"];
            var name = (properties["ro.product.manufacturer"] + " " + properties["ro.product.model"]).Trim();
            return string.Format("{0} ({1}), Android {2} (API {3}), {4}",
                name.Length == 0 ? "Unknown device" : name, m_DeviceId,
                properties["ro.build.version.release"], properties["ro.build.version.sdk"], abi);
        }

        /// <summary>
        /// /proc/meminfo in bytes: "MemTotal: 3791232 kB" gives MemTotal = 3882221568.
        /// </summary>
        public Dictionary<string, ulong> MemInfo
        {
            get
            {
                var memInfo = new Dictionary<string, ulong>();
                var output = Exec(new[] { "shell", "cat", "/proc/meminfo" }, "Unable to read the memory information of device " + m_DeviceId + ".");
                foreach (var line in output.Split('\n'))
                {
                    var separator = line.IndexOf(':');
                    if (separator <= 0)
                        continue;
                    var fields = line.Substring(separator + 1).Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    ulong value;
                    if (fields.Length == 0 || !ulong.TryParse(fields[0], out value))
                        continue;
                    if (fields.Length > 1 && fields[1].Equals("kB", StringComparison.OrdinalIgnoreCase))
                        value *= 1024;
                    memInfo[line.Substring(0, separator).Trim()] = value;
                }
                return memInfo;
            }
        }

        /// <summary>
        /// The system features without their "feature:" prefix, for example
        /// "android.hardware.vulkan.version=4198400".
        /// </summary>
        public List<string> Features
        {
            get
            {
                const string prefix = "feature:";
                var output = Exec(new[] { "shell", "pm", "list", "features" }, "Unable to list the features of device " + m_DeviceId + ".");
                return output.Split('\n')
                    .Select(line => line.Trim())
                    .Where(line => line.StartsWith(prefix))
                    .Select(line => line.Substring(prefix.Length))
                    .ToList();
            }
        }

        /// <summary>
        /// The OpenGL ES version of the GLES line of SurfaceFlinger, major in the high 16 bits and
        /// minor in the low 16 bits (3.2 gives 0x30002); 0 when there is no such line.
        /// </summary>
        public int GLVersion
        {
            get
            {
                var output = Exec(new[] { "shell", "dumpsys", "SurfaceFlinger" }, "Unable to query SurfaceFlinger on device " + m_DeviceId + ".");
                var match = s_GLESLine.Match(output);
                if (!match.Success)
                    return 0;
                return (int.Parse(match.Groups[1].Value) << 16) | int.Parse(match.Groups[2].Value);
            }
        }

        public string ExternalStorageRoot
        {
            get { return Exec(new[] { "shell", "echo", "$EXTERNAL_STORAGE" }, "Unable to query the external storage of device " + m_DeviceId + ".").Trim(); }
        }

        /// <summary>
        /// Removes a directory with its contents; a missing directory is not an error.
        /// </summary>
        public void DeleteDirectory(string path)
        {
            Exec(new[] { "shell", "rm", "-rf", path }, "Unable to delete " + path + " on device " + m_DeviceId + ".");
        }

        /// <summary>
        /// Copies a local file or directory to the device. A directory's contents go to dst when dst
        /// does not exist yet.
        /// </summary>
        public void Push(string src, string dst)
        {
            Exec(new[] { "push", Quote(src), Quote(dst) }, "Unable to push " + src + " to " + dst + " on device " + m_DeviceId + ".");
        }

        /// <summary>
        /// Runs a shell command as the application's user (run-as), which only works for an
        /// installed debuggable package.
        /// </summary>
        public string ExecShellCommand(string package, string command, string errorMsg)
        {
            return Exec(new[] { "shell", "run-as", package, command }, errorMsg);
        }

        /// <summary>
        /// Runs adb for this device; args follow "-s id" and are joined by spaces as given.
        /// </summary>
        public string Exec(string[] args, string errorMsg)
        {
            return m_ADB.Run(new[] { "-s", m_DeviceId }.Concat(args).ToArray(), errorMsg);
        }

        public bool IsPackageInstalled(string package)
        {
            var output = Exec(new[] { "shell", "pm", "list", "packages" }, "Unable to list the packages of device " + m_DeviceId + ".");
            return output.Split('\n').Any(line => line.Trim() == "package:" + package);
        }

        /// <summary>
        /// The output of `pm path`, for example "package:/data/app/com.example-1/base.apk".
        /// </summary>
        public string GetPackagePath(string package)
        {
            return Exec(new[] { "shell", "pm", "path", package }, "Unable to find package " + package + " on device " + m_DeviceId + ".").Trim();
        }

        private static string Quote(string path)
        {
            return "\"" + path + "\"";
        }
    }
}
