using System.Linq;
using UnityEditor.DeploymentTargets;
using UnityEditor.Modules;

namespace UnityEditor.Android
{
    /// <summary>
    /// What the host editor asks of Android devices: which are connected, whether a build suits
    /// one, its log, and installing and starting a build on it.
    /// </summary>
    internal class AndroidDeploymentTargetsExtension : IDeploymentTargetsExtension
    {
        /// <summary>
        /// Holds the ADB that the device queries of one editor request go through.
        /// </summary>
        public class AndroidDeploymentTargetsMainThreadContext : IDeploymentTargetsMainThreadContext
        {
            private readonly ADB m_ADB;

            public AndroidDeploymentTargetsMainThreadContext(ADB adb)
            {
                m_ADB = adb;
            }

            public ADB ADB
            {
                get { return m_ADB; }
            }
        }

        /// <summary>
        /// A device's name and its check against a build's requirements.
        /// </summary>
        private class AndroidDeploymentTargetInfo : IDeploymentTargetInfo
        {
            private readonly AndroidDeviceInfo m_DeviceInfo;

            public AndroidDeploymentTargetInfo(AndroidDeviceInfo deviceInfo)
            {
                m_DeviceInfo = deviceInfo;
            }

            public string GetDisplayName()
            {
                return m_DeviceInfo.DisplayName;
            }

            /// <summary>
            /// Checks the API level, then the graphics APIs, then the CPU architectures, and
            /// reports the first mismatch.
            /// </summary>
            public DeploymentTargetCompatibility CheckTarget(DeploymentTargetRequirements targetRequirements)
            {
                var requirements = (AndroidDeploymentTargetRequirements)targetRequirements;
                string message = null;
                if (!m_DeviceInfo.HasSDKSupport(requirements.minSdkVersion))
                    message = m_DeviceInfo.GenerateNoSDKSupportError(requirements.minSdkVersion);
                else if (!m_DeviceInfo.SupportsGraphicsAPI(requirements.vulkanMinVersion, requirements.glesMinVersion,
                             requirements.openGLRequireES31AEP, out message))
                {
                    // message is set by the check.
                }
                else if ((m_DeviceInfo.SupportedArchitectures & requirements.targetArchitectures) == 0)
                    message = m_DeviceInfo.GenerateIncompatibleArchitectureMessage(requirements.targetArchitectures);

                return new DeploymentTargetCompatibility { compatible = message == null, message = message };
            }
        }

        /// <summary>
        /// With setup the adb server is started right away; otherwise it starts with the first
        /// query.
        /// </summary>
        public IDeploymentTargetsMainThreadContext GetMainThreadContext(bool setup)
        {
            var adb = ADB.GetInstance();
            if (setup)
                adb.StartServer();
            return new AndroidDeploymentTargetsMainThreadContext(adb);
        }

        /// <summary>
        /// Every device that adb lists; only those in the "device" state are ready. Without an adb
        /// there are none.
        /// </summary>
        public DeploymentTargetIdAndStatus[] GetKnownTargets(IDeploymentTargetsMainThreadContext context)
        {
            var adb = GetADB(context);
            if (!adb.IsADBAvailable())
                return new DeploymentTargetIdAndStatus[0];

            return adb.Devices().Select(device => new DeploymentTargetIdAndStatus
            {
                id = new DeploymentTargetId(device.Id),
                status = device.IsReady ? DeploymentTargetStatus.Ready : DeploymentTargetStatus.NotReady
            }).ToArray();
        }

        public IDeploymentTargetInfo GetTargetInfo(IDeploymentTargetsMainThreadContext context, DeploymentTargetId targetId)
        {
            return new AndroidDeploymentTargetInfo(new AndroidDeviceInfo(GetADB(context), targetId.id));
        }

        public DeploymentTargetLogger GetTargetLogger(IDeploymentTargetsMainThreadContext context, DeploymentTargetId targetId)
        {
            return new AndroidDeploymentTargetLogger(GetADB(context), targetId.id);
        }

        /// <summary>
        /// Installs the build (an App Bundle through bundletool, an APK with adb install -r) and
        /// starts its launcher activity.
        /// </summary>
        public void LaunchBuildOnTarget(IDeploymentTargetsMainThreadContext context, BuildProperties buildProperties, DeploymentTargetId targetId)
        {
            var properties = (AndroidBuildProperties)buildProperties;
            var adb = GetADB(context);
            var device = new AndroidDevice(adb, targetId.id);

            if (properties.BuildAppBundle)
            {
                var javaTools = AndroidJavaTools.GetInstanceOrThrow();
                var sdkTools = AndroidSDKTools.GetInstanceOrThrow();
                BundleToolWrapper.BuildApks(javaTools, sdkTools, properties.InstallPath, properties.StagingArea);
                BundleToolWrapper.InstallApks(javaTools, adb, properties.StagingArea, device);
            }
            else
            {
                device.Exec(new[] { "install", "-r", "\"" + properties.InstallPath + "\"" },
                    "Unable to install " + properties.InstallPath + " on device " + device.Id + ".");
            }

            var component = properties.PackageName + "/" + properties.ActivityWithLaunchIntent;
            device.Exec(new[] { "shell", "am", "start", "-n", component },
                "Unable to start " + component + " on device " + device.Id + ".");
        }

        private static ADB GetADB(IDeploymentTargetsMainThreadContext context)
        {
            return ((AndroidDeploymentTargetsMainThreadContext)context).ADB;
        }
    }

    /// <summary>
    /// What a finished build hands the editor for running it on a device.
    /// </summary>
    internal class AndroidBuildProperties : BuildProperties
    {
        public string PackageName;
        public string ActivityWithLaunchIntent;
        public string StagingArea;
        /// <summary>
        /// The built .apk or .aab.
        /// </summary>
        public string InstallPath;
        public bool BuildAppBundle;
        public AndroidDeploymentTargetRequirements TargetRequirements;

        public override DeploymentTargetRequirements GetTargetRequirements()
        {
            return TargetRequirements;
        }
    }
}
