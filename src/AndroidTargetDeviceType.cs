namespace UnityEditor.Android
{
    /// <summary>
    /// A CPU type that a build can target, with its names in the tools that build for it.
    /// </summary>
    public abstract class AndroidTargetDeviceType
    {
        /// <summary>
        /// Architecture in C# Scripting Runtime Defines.
        /// </summary>
        public abstract string Architecture { get; }

        /// <summary>
        /// ABI folder name.
        /// </summary>
        public abstract string ABI { get; }

        /// <summary>
        /// Architecture in Gradle.
        /// </summary>
        public abstract string GradleProductFlavor { get; }

        /// <summary>
        /// Architecture in Visual Studio.
        /// </summary>
        public abstract string VisualStudioPlatform { get; }

        /// <summary>
        /// Architecture in NDK toolchain name.
        /// </summary>
        public abstract string NDKToolchain { get; }

        /// <summary>
        /// Architecture in NDK tools architecture name style.
        /// </summary>
        public abstract string NDKArchitecture { get; }

        /// <summary>
        /// Architecture in NDK tools.
        /// </summary>
        public abstract string NDKBinPrefix { get; }

        /// <summary>
        /// PlayerSettings.Android.targetArchitectures.
        /// </summary>
        public abstract AndroidArchitecture TargetArchitecture { get; }

        /// <summary>
        /// Minimum Android API level required by toolchain.
        /// </summary>
        public abstract int APILevel { get; }

        /// <summary>
        /// Last digit of version code.
        /// </summary>
        public abstract int VersionCodeBase { get; }
    }
}
