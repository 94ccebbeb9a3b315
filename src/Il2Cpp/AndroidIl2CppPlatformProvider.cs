using UnityEditor.Build.Reporting;
using UnityEditor.Utils;
using UnityEditorInternal;

namespace UnityEditor.Android.Il2Cpp
{
    /// <summary>
    /// Tells the host's registration writer which target and which prebuilt libraries it writes
    /// for. The static libraries themselves are linked by BuildSharedLibrary.
    /// </summary>
    internal class AndroidIl2CppPlatformProvider : BaseIl2CppPlatformProvider
    {
        public AndroidIl2CppPlatformProvider(BuildTarget target, AndroidTargetDeviceType deviceType, BuildReport report, string[] staticLibraries)
            : base(target, Paths.Combine(BuildPipeline.GetPlaybackEngineDirectory(target, BuildOptions.None), "Variations", "il2cpp"), report)
        {
        }
    }
}
