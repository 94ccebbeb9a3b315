using System.Linq;
using UnityEditor.Modules;
using UnityEditorInternal;

namespace UnityEditor.Android
{
    /// <summary>
    /// The class the editor loads for the Android target: it registers the icon provider and
    /// creates the extension's parts for the editor.
    /// </summary>
    internal class AndroidPlatformSupportModule : IPlatformSupportModule
    {
        public string TargetName
        {
            get { return "Android"; }
        }

        public void OnLoad()
        {
            PlayerSettings.RegisterPlatformIconProvider(BuildTargetGroup.Android, new AndroidPlatformIconProvider());
        }

        public IBuildPostprocessor CreateBuildPostprocessor()
        {
            return new AndroidBuildPostprocessor();
        }

        public IDeploymentTargetsExtension CreateDeploymentTargetsExtension()
        {
            return new AndroidDeploymentTargetsExtension();
        }

        public ITextureImportSettingsExtension CreateTextureImportSettingsExtension()
        {
            return new AndroidTextureImportSettingsExtension();
        }

        /// <summary>
        /// For the first device type among the selected architectures.
        /// </summary>
        public BaseUnityLinkerPlatformProvider CreateUnityLinkerPlatformProvider(BuildTarget target)
        {
            var architectures = PlayerSettings.Android.targetArchitectures;
            var deviceType = AndroidDevice.DeviceTypes.First(d => (architectures & d.TargetArchitecture) != 0);
            return new AndroidUnityLinkerPlatformProvider(target, deviceType);
        }
    }
}
