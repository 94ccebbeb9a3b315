/*
 * Describes one Android device reached through adb for the editor's build and run checks: display
 * name, memory, API level, CPU architectures and graphics API support. Most derived values are
 * read from the device's system properties, memory info or feature list on first use and then
 * cached in a field, so later reads reuse them. The public check methods compare these values with
 * the project's minimums. When the device falls short, they build messages telling the user which
 * Player Settings to change or what kind of device to connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEditor.Android.Adb;

namespace UnityEditor.Android
{
    internal class AndroidDeviceInfo
    {
        /// <summary>
        /// Every property, memory and feature lookup goes through this device handle.
        /// </summary>
        private readonly AndroidDevice m_Device;
        /// <summary>
        /// This is a packed version, with the major number in the upper 16 bits and the minor in
        /// the lower 16, so 0x30002 means 3.2. A value of -1 stands for an unparseable property.
        /// </summary>
        private int? m_GLESVersion;
        private bool? m_HasAEP;
        private bool? m_HasVulkan;
        private string m_Description;
        private string m_GLESVersionString;
        private ulong? m_TotalMemory;
        private int? m_SDKVersion;
        private bool? m_IsSecure;
        private bool? m_IsOSBuildTypeUser;
        private string m_DisplayName;

        public AndroidDevice Device => m_Device;

        /// <summary>
        /// A null result from Describe is not cached, so the device is asked again on the next
        /// read.
        /// </summary>
        public string Description => m_Description ?? (m_Description = m_Device.Describe());
        public string Manufacturer => m_Device.Properties["ro.product.manufacturer"];
        public string Model => m_Device.Model;

        private AndroidArchitecture m_SupportedArchitectures = AndroidArchitecture.None;
        public AndroidArchitecture SupportedArchitectures
        {
            get
            {
                // None doubles as the not-yet-computed marker, so a device with no recognised ABI
                // is probed again on every read.
                if (m_SupportedArchitectures == AndroidArchitecture.None)
                {
                    AndroidArchitecture supportedArchitectures = AndroidArchitecture.None;
                    string property = m_Device.Properties["ro.product.cpu.abilist"];
                    // The list is comma-separated. For example, "arm64-v8a,armeabi-v7a,armeabi"
                    // gives ARM64 | ARMv7, and armeabi adds nothing.
                    string[] splitArchitectures = property.Split(new[] { ',' },
                        StringSplitOptions.RemoveEmptyEntries);
                    foreach (string architecture in splitArchitectures)
                    {
                        supportedArchitectures |= GetArchitecture(architecture);
                    }

                    // no architecture? Fall back on ro.product.abi and ro.product.abi2
                    if (supportedArchitectures == AndroidArchitecture.None)
                    {
                        // Both older properties are combined, so either one alone can supply the
                        // architecture.
                        const string propertyCpuAbi = "ro.product.cpu.abi";
                        string propCpuAbi = m_Device.Properties[propertyCpuAbi];
                        supportedArchitectures |= GetArchitecture(propCpuAbi);

                        const string propertyCpuAbi2 = "ro.product.cpu.abi2";
                        string propCpuAbi2 = m_Device.Properties[propertyCpuAbi2];
                        supportedArchitectures |= GetArchitecture(propCpuAbi2);
                    }

                    m_SupportedArchitectures = supportedArchitectures;
                }
                return m_SupportedArchitectures;
            }
        }

        public string Chipset => m_Device.Properties["ro.board.platform"];
        public string Brand => m_Device.Properties["ro.product.brand"];
        public string GLESVersionString
        {
            get
            {
                if (m_GLESVersionString != null)
                    return m_GLESVersionString;

                int gles = GLESVersion;
                // For example, 0x30002 with AEP gives "gles 3.2 AEP". A negative value is shown as
                // "gles 2.0", and 0 is shown as "gles 0.0".
                m_GLESVersionString = gles < 0
                    ? "gles 2.0"
                    : string.Format("gles {0}.{1}{2}", gles >> 16, gles & 0xFFFF, HasAEP ? " AEP" : "");
                return m_GLESVersionString;
            }
        }

        public ulong TotalMemory
        {
            get
            {
                if (!m_TotalMemory.HasValue)
                {
                    // The value comes from the MemTotal entry of the device's memory info, read
                    // once.
                    m_TotalMemory = m_Device.MemInfo["MemTotal"];
                }
                return m_TotalMemory.Value;
            }
        }

        public int SDKVersion
        {
            get
            {
                if (!m_SDKVersion.HasValue)
                {
                    // Convert.ToInt32 turns a null property into 0. It throws FormatException on
                    // non-numeric text, which leaves the cache empty.
                    m_SDKVersion = Convert.ToInt32(m_Device.Properties["ro.build.version.sdk"]);
                }

                return m_SDKVersion.Value;
            }
        }

        public bool IsSecure
        {
            get
            {
                if (!m_IsSecure.HasValue)
                {
                    // Only the exact text "1" counts as secure.
                    m_IsSecure = m_Device.Properties["ro.secure"].Equals("1");
                }
                return m_IsSecure.Value;
            }
        }

        public string DisplayName
        {
            get
            {
                if (m_DisplayName != null)
                    return m_DisplayName;

                // For example, brand "samsung", model "SAMSUNG-SM-G960F" and id "abc" give
                // "Samsung SM G960F (abc)".
                var description = new StringBuilder();
                {
                    string brand = AndroidDeviceInfoHelper.GetBrandDisplayName(this);
                    if (brand != null)
                    {
                        description.Append(brand);
                    }
                }

                {
                    string model = AndroidDeviceInfoHelper.GetModelDisplayName(this);
                    if (model != null)
                    {
                        description.Append(" ");
                        description.Append(model);
                    }
                }

                // If we couldn't find details use the device id as it's guaranteed to be unique.
                description.Append(description.Length == 0 ? m_Device.Id : " (" + m_Device.Id + ")");
                // The finished name is cached, so brand, model and id are combined only once.
                m_DisplayName = description.ToString();
                return m_DisplayName;
            }
        }

        private int GLESVersion
        {
            get
            {
                if (!m_GLESVersion.HasValue)
                {
                    // The field is seeded with 0 first, so if UpdateGLVersion throws anything
                    // other than FormatException, 0 stays cached and the parse is not retried.
                    m_GLESVersion = 0;
                    UpdateGLVersion();
                }
                return m_GLESVersion.Value;
            }
        }

        private bool HasAEP
        {
            get
            {
                if (!m_HasAEP.HasValue)
                {
                    // for 3.2 determine whether the device has the feature android.hardware.opengles.aep
                    // from 3.1 ro.opengles.version should add 0x10001 if device has aep
                    m_HasAEP = m_Device.Features.Contains("android.hardware.opengles.aep") || GLESVersion > (3 << 16) + 1;
                }
                return m_HasAEP.Value;
            }
        }

        private bool HasVulkan
        {
            get
            {
                if (!m_HasVulkan.HasValue)
                {
                    // Determine whether the device has the feature android.hardware.vulkan.version
                    m_HasVulkan = (SDKVersion >= 24 && m_Device.Features.Exists(feature => feature.StartsWith("android.hardware.vulkan.version")));

                    if (!m_HasVulkan.Value)
                    {
                        // On some development devices there is no android.hardware.vulkan.version in cat /system/etc/permissions/android.hardware.vulkan.xml
                        // but check manually and enable Vulkan support. For release devices this should still reject manually
                        if (!IsOSBuildTypeUser && (GLESVersion >= (3 << 16) + 1) && (SDKVersion >= 23))
                            m_HasVulkan = true;
                    }
                }
                return m_HasVulkan.Value;
            }
        }

        private bool IsOSBuildTypeUser
        {
            get
            {

                if (!m_IsOSBuildTypeUser.HasValue)
                {
                    // Only the exact text "user" counts; other build types such as userdebug do
                    // not.
                    m_IsOSBuildTypeUser = m_Device.Properties["ro.build.type"].Equals("user");
                }
                return m_IsOSBuildTypeUser.Value;
            }
        }

        public AndroidDeviceInfo(ADB adb, string deviceID)
        {
            m_Device = new AndroidDevice(adb, deviceID);
        }

        public bool HasSDKSupport(int minimumVersion)
        {
            return SDKVersion >= minimumVersion;
        }

        /// <summary>
        /// Reading Description and SDKVersion here can query the device if they are not yet cached.
        /// </summary>
        public string GenerateNoSDKSupportError(int minimumVersion)
        {
            var sb = new StringBuilder("Device: ")
                .AppendLine(Description)
                .Append("The connected device is running Android with API level ").Append(SDKVersion)
                .Append(", while minimum API level of the project is set to ").Append(minimumVersion).Append(". ")
                .Append("Please change the project settings or connect a device with Android version")
                .Append(" not lower than the one set in the project settings.");
            return sb.ToString();
        }

        /// <summary>
        /// A minimum of zero or less marks that API as not selected. Vulkan is checked first and
        /// succeeds on its own. GLES must meet the packed minimum and, when requested, AEP. With
        /// both minimums at zero or below, neither check can pass and a failure message is
        /// produced.
        /// </summary>
        public bool SupportsGraphicsAPI(int vulkanMinVersion, int glesMinVersion, bool requiresAEP, out string errorMessage)
        {
            errorMessage = null;

            bool checkVulkan = vulkanMinVersion > 0;
            // Because && stops early, the device's Vulkan support is only queried when Vulkan is
            // selected.
            if (checkVulkan && HasVulkan)
                return true;

            bool checkGLES  = glesMinVersion > 0;
            bool aepSupport = !requiresAEP || (requiresAEP && HasAEP);
            if (checkGLES && GLESVersion >= glesMinVersion && aepSupport)
                return true;

            var sb = new StringBuilder("The connected device does not support");

            // check if Vulkan was specified as the only option
            if (!checkGLES && checkVulkan && !HasVulkan)
            {
                sb.Append(" the Vulkan Graphics API.");
                sb.AppendLine();
                sb.Append("Please select OpenGL ES under Player Settings instead");
                sb.Append(" or connect a device that supports Vulkan.");
            }
            else
            {
                sb.Append(" any of the selected Graphics APIs.");
                sb.AppendLine();
                // The advice follows the first failing reason: a packed GLES version below 0x30000
                // (including -1) suggests 2.0, a missing AEP comes next, and otherwise a lower 3.x
                // minimum is suggested.
                if (GLESVersion < (3 << 16))
                    sb.Append("Please select OpenGL ES 2.0");
                else if (!aepSupport)
                    sb.Append("Please turn off the Android Extension Pack requirements");
                else
                    sb.Append("Please lower the OpenGL ES 3.x version requirements");
                sb.Append(" under Player Settings or connect a device that supports the selected API settings.");
            }

            errorMessage = sb.ToString();
            return false;
        }

        /// <summary>
        /// if arch is not supported return error message otherwise null
        /// </summary>
        /// <param name="targetArchitectures"></param>
        /// <returns>return error message if testing device architecture is not supported,
        /// otherwise null is returned</returns>
        public string GenerateIncompatibleArchitectureMessage(AndroidArchitecture targetArchitectures)
        {
            List<string> androidTargetArchitectures = new List<string>();
            List<string> deviceSupportedArchitectures = new List<string>();

            var architectures = Enum.GetValues(typeof(AndroidArchitecture)).Cast<AndroidArchitecture>().Where(a =>
                a != AndroidArchitecture.None && a != AndroidArchitecture.All);

            foreach (var arch in architectures)
            {
                if (((targetArchitectures) & arch) != 0)
                {
                    androidTargetArchitectures.Add(arch.ToString());
                }

                if ((SupportedArchitectures & arch) != 0)
                {
                    deviceSupportedArchitectures.Add(arch.ToString());
                }
            }

            if (androidTargetArchitectures.Count == 0)
            {
                throw new ApplicationException("Please select at least one CPU architecture in Player Settings.");
            }

            var selectedArchs = androidTargetArchitectures.ToArray();
            var supportedArchitectures = deviceSupportedArchitectures.ToArray();

            var sb = new StringBuilder();
            // For example, with targets ARMv7 and ARM64 on an ARM64-only device, both targets
            // appear in the first sentence and the advice names ARM64 as the device filter.
            if (supportedArchitectures.Length > 0)
            {
                sb.Append("You are trying to install " + string.Join(" and ", selectedArchs) + " APK to " +
                          string.Join(" and ", supportedArchitectures) + " device. ")
                    .Append("Please select " + string.Join(" or ", supportedArchitectures) +
                            " as device filter under Player Settings or connect " +
                            string.Join(" or ", selectedArchs) + " device.");
            }
            else
            {
                sb.Append("You are trying to install " + string.Join(" and ", selectedArchs) +
                          " APK to unsupported device. ")
                    .Append(string.Join(" and ", selectedArchs))
                    .Append(selectedArchs.Length < 2 ? " is" : " are")
                    .Append(" not currently supported.");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keeps the larger of the parsed property and the device's own GL version. For example, an
        /// unparseable property (-1) and a GL version of 0x30002 yield 0x30002.
        /// </summary>
        private void UpdateGLVersion()
        {
            try
            {
                // ro.opengles.version is a binary-encoded pair of decimals of the form: 0xaaaabbbb
                m_GLESVersion = Convert.ToInt32(m_Device.Properties["ro.opengles.version"]);
            }
            catch (FormatException)
            {
                m_GLESVersion = -1;
            }

            m_GLESVersion = Math.Max(m_Device.GLVersion, m_GLESVersion.Value);
        }

        private static AndroidArchitecture GetArchitecture(string abi)
        {
            // Matching ignores case. Any other ABI, such as armeabi or x86, maps to None and adds
            // nothing to an OR.
            switch (abi.ToLowerInvariant())
            {
                case "armeabi-v7a":
                    return AndroidArchitecture.ARMv7;
                case "arm64-v8a":
                    return AndroidArchitecture.ARM64;
                default:
                    return AndroidArchitecture.None;
            }
        }
    }
}
