/*
 * Checks that loading the Android module registers an AndroidPlatformIconProvider, and that its
 * round and adaptive icon flags follow a target SDK of API level 25, which is set after the
 * provider is fetched.
 */
using UnityEditor;
using UnityEditor.Android;
using UnityEditor.Modules;
using Xunit;

namespace AndroidExtensions.Tests
{
    public class ModuleTests : EditorTestBase
    {
        [Fact]
        public void LoadedModuleRegistersTheIconProvider()
        {
            ModuleManager.LoadAndroidModule().OnLoad();
            var provider = PlayerSettings.GetPlatformIconProvider(BuildTargetGroup.Android);

            PlayerSettings.Android.targetSdkVersion = AndroidSdkVersions.AndroidApiLevel25;
            Assert.IsType<AndroidPlatformIconProvider>(provider);
            Assert.True(provider.targetSDKSupportsRoundIcons);
            Assert.False(provider.targetSDKSupportsAdaptiveIcons);
            Assert.Equal(6, provider.GetRequiredPlatformIcons()[AndroidPlatformIconKind.Adaptive].Length);
        }
    }
}
