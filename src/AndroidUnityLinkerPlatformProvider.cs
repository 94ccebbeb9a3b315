/*
 * Describes Android to the Unity linker, with the architecture taken from the device type given,
 * such as "ARM64" for the ARM64 device type.
 */
using UnityEditorInternal;

namespace UnityEditor.Android
{
    internal class AndroidUnityLinkerPlatformProvider : BaseUnityLinkerPlatformProvider
    {
        readonly AndroidTargetDeviceType m_DeviceType;

        public AndroidUnityLinkerPlatformProvider(BuildTarget target, AndroidTargetDeviceType deviceType) :
            base(target)
        {
            m_DeviceType = deviceType;
        }

        public override string Platform
        {
            get { return "Android"; }
        }

        public override string Architecture
        {
            get { return m_DeviceType.Architecture; }
        }
    }
}
