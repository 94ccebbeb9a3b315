using UnityEditor;

namespace UnityEditor.Android
{
    /// <summary>
    /// Represents AndroidArm64.
    /// </summary>
    public class AndroidTargetDeviceARM64 : AndroidTargetDeviceType
    {
        /// <summary>
        /// Architecture in C# Scripting Runtime Defines.
        /// </summary>
        public override string Architecture
        {
            // Matches VisualStudioPlatform but stays a separate override, because scripting
            // defines and Visual Studio names are not the same for every architecture.
            get { return "ARM64"; }
        }

        /// <summary>
        /// ABI folder name.
        /// </summary>
        public override string ABI
        {
            get { return "arm64-v8a"; }
        }

        /// <summary>
        /// Architecture in Gradle.
        /// </summary>
        public override string GradleProductFlavor
        {
            // Gradle uses "arm8" here, not the "arm64" used by NDKArchitecture or the ABI folder
            // name.
            get { return "arm8"; }
        }

        /// <summary>
        /// Architecture in Visual Studio.
        /// </summary>
        public override string VisualStudioPlatform
        {
            get { return "ARM64"; }
        }

        /// <summary>
        /// Architecture in NDK toolchain name.
        /// </summary>
        public override string NDKToolchain
        {
            // The same triple as NDKBinPrefix. The two are kept separate because toolchain names
            // and tool prefixes can differ between architectures.
            get { return "aarch64-linux-android"; }
        }

        /// <summary>
        /// Architecture in NDK tools architecture name style.
        /// Used to determine path to toolchain.
        /// </summary>
        public override string NDKArchitecture
        {
            get { return "arm64"; }
        }

        /// <summary>
        /// Architecture in NDK tools.
        /// </summary>
        public override string NDKBinPrefix
        {
            get { return "aarch64-linux-android"; }
        }

        /// <summary>
        /// PlayerSettings.Android.targetArchitectures.
        /// </summary>
        public override AndroidArchitecture TargetArchitecture
        {
            // A single flag of the AndroidArchitecture mask. Device checks test it with a bitwise
            // AND against the selected and the supported architectures.
            get { return AndroidArchitecture.ARM64; }
        }

        /// <summary>
        /// Minimum Android API level required by toolchain.
        /// </summary>
        public override int APILevel
        {
            get { return 21; }
        }

        /// <summary>
        /// Last digit of version code.
        /// </summary>
        public override int VersionCodeBase
        {
            get { return 2; }
        }
    }
}
