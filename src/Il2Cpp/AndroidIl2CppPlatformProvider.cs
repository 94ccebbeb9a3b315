using UnityEditor.Build.Reporting;
using UnityEditor.Utils;
using UnityEditorInternal;

namespace UnityEditor.Android.Il2Cpp
{
    /// <summary>
    /// Tells the host's registration writer the build target, the engine's il2cpp library folder
    /// and the build report. The device type and static libraries it is handed are not used, and
    /// nothing links those libraries.
    /// </summary>
    internal class AndroidIl2CppPlatformProvider : BaseIl2CppPlatformProvider
    {
        public AndroidIl2CppPlatformProvider(BuildTarget target, AndroidTargetDeviceType deviceType, BuildReport report, string[] staticLibraries)
            : base(target, Paths.Combine(BuildPipeline.GetPlaybackEngineDirectory(target, BuildOptions.None), "Variations", "il2cpp"), report)
        {
        }
    }
}
