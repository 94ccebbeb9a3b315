// Stands in for the host editor: the enums, build report and build exception that the extension uses.
using System;

namespace UnityEditor
{
    public enum BuildTarget { StandaloneWindows = 5, Android = 13 }

    public enum BuildTargetGroup { Unknown = 0, Standalone = 1, Android = 7 }

    [Flags]
    public enum BuildOptions
    {
        None = 0,
        Development = 1 << 0,
        AutoRunPlayer = 1 << 2,
        AcceptExternalModificationsToPlayer = 1 << 5,
        PatchPackage = 1 << 27,
    }

    [Flags]
    public enum AndroidArchitecture
    {
        None = 0,
        ARMv7 = 1 << 0,
        ARM64 = 1 << 1,
        /// <summary>
        /// In this stub All is exactly ARMv7 | ARM64, which is 3, unlike Unity, where All is
        /// 0xFFFFFFFF with every bit set.
        /// </summary>
        All = ARMv7 | ARM64,
    }

    public enum AndroidBuildSystem { Gradle = 1, VisualStudio = 2 }

    public enum AndroidMinification { None = 0, Proguard = 1, Gradle = 2 }

    public enum AndroidSdkVersions
    {
        AndroidApiLevelAuto = 0,
        AndroidApiLevel19 = 19,
        AndroidApiLevel20 = 20,
        AndroidApiLevel21 = 21,
        AndroidApiLevel22 = 22,
        AndroidApiLevel23 = 23,
        AndroidApiLevel24 = 24,
        AndroidApiLevel25 = 25,
        AndroidApiLevel26 = 26,
        AndroidApiLevel27 = 27,
        AndroidApiLevel28 = 28,
        AndroidApiLevel29 = 29,
        AndroidApiLevel30 = 30,
    }

    public enum ScriptingImplementation { Mono2x = 0, IL2CPP = 1 }

    public enum ScriptingRuntimeVersion { Legacy = 0, Latest = 1 }

    public enum ManagedStrippingLevel { Disabled = 0, Low = 1, Medium = 2, High = 3 }

    public enum AndroidETC2FallbackOverride { UseBuildSettings = 0, Quality32Bit = 1, Quality16Bit = 2, Quality32BitDownscaled = 3 }

    public enum IconKind { Any = -1, Application = 0, Settings = 1, Notification = 2, Spotlight = 3, Store = 4 }
}

namespace UnityEditor.Build
{
    public class BuildFailedException : Exception
    {
        public BuildFailedException(string message) : base(message) { }
    }
}

namespace UnityEditor.Build.Reporting
{
    /// <summary>The report of one build; the stand-in keeps nothing in it.</summary>
    public class BuildReport
    {
    }
}

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, WindowsEditor = 7, LinuxEditor = 16 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLES2 = 8, OpenGLES3 = 11, Vulkan = 21 }
}

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok, NotInitialized, AnalyticsDisabled, TooManyItems, SizeLimitReached, TooManyRequests, InvalidData, UnsupportedPlatform }
}
