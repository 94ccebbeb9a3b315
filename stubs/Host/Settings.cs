// Stands in for the host editor: player, build and preference settings held in memory with plain
// defaults that the example and the tests set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEditor;
using UnityEngine.Rendering;

namespace UnityEditor
{
    public static partial class PlayerSettings
    {
        public static string productName { get; set; }
        public static string applicationIdentifier { get; set; }
        public static bool openGLRequireES31 { get; set; }
        public static bool openGLRequireES31AEP { get; set; }
        public static bool openGLRequireES32 { get; set; }
        public static ScriptingRuntimeVersion scriptingRuntimeVersion { get; set; }
        public static bool stripEngineCode { get; set; }

        static readonly Dictionary<BuildTargetGroup, ScriptingImplementation> s_Backends = new Dictionary<BuildTargetGroup, ScriptingImplementation>();
        static readonly Dictionary<BuildTargetGroup, ManagedStrippingLevel> s_Stripping = new Dictionary<BuildTargetGroup, ManagedStrippingLevel>();
        static readonly Dictionary<BuildTarget, GraphicsDeviceType[]> s_GraphicsAPIs = new Dictionary<BuildTarget, GraphicsDeviceType[]>();

        static PlayerSettings() { Reset(); }

        /// <summary>Puts every player setting (the Android ones and the icons too) back to its default.</summary>
        public static void Reset()
        {
            productName = "Product";
            applicationIdentifier = "com.company.product";
            openGLRequireES31 = openGLRequireES31AEP = openGLRequireES32 = false;
            scriptingRuntimeVersion = ScriptingRuntimeVersion.Latest;
            stripEngineCode = false;
            s_Backends.Clear();
            s_Stripping.Clear();
            s_GraphicsAPIs.Clear();
            s_IconProviders.Clear();
            s_Icons.Clear();
            Android.Reset();
        }

        public static ScriptingImplementation GetScriptingBackend(BuildTargetGroup group) =>
            s_Backends.TryGetValue(group, out var b) ? b : ScriptingImplementation.Mono2x;
        public static void SetScriptingBackend(BuildTargetGroup group, ScriptingImplementation backend) => s_Backends[group] = backend;

        public static ManagedStrippingLevel GetManagedStrippingLevel(BuildTargetGroup group) =>
            s_Stripping.TryGetValue(group, out var l) ? l : ManagedStrippingLevel.Disabled;
        public static void SetManagedStrippingLevel(BuildTargetGroup group, ManagedStrippingLevel level) => s_Stripping[group] = level;

        public static GraphicsDeviceType[] GetGraphicsAPIs(BuildTarget target) =>
            s_GraphicsAPIs.TryGetValue(target, out var a) ? a.ToArray() : new[] { GraphicsDeviceType.OpenGLES3 };
        public static void SetGraphicsAPIs(BuildTarget target, GraphicsDeviceType[] apis) => s_GraphicsAPIs[target] = apis.ToArray();

        public static class Android
        {
            public static AndroidSdkVersions minSdkVersion { get; set; }
            public static AndroidSdkVersions targetSdkVersion { get; set; }
            public static AndroidArchitecture targetArchitectures { get; set; }
            public static bool ARCoreEnabled { get; set; }
            /// <summary>The App Bundle size, in MB, above which the build offers to compute the APK sizes.</summary>
            public static int appBundleSizeToValidate { get; set; }
            public static bool validateAppBundleSize { get; set; }
            public static bool androidTVCompatibility { get; set; }
            public static bool useAPKExpansionFiles { get; set; }
            public static bool buildApkPerCpuArchitecture { get; set; }
            public static bool useCustomKeystore { get; set; }
            public static string keystoreName { get; set; }
            public static string keystorePass { get; set; }
            public static string keyaliasName { get; set; }
            public static string keyaliasPass { get; set; }
            /// <summary>Whether the build is protected with the security tools.</summary>
            public static bool securityBuild { get; set; }

            internal static void Reset()
            {
                minSdkVersion = AndroidSdkVersions.AndroidApiLevel19;
                targetSdkVersion = AndroidSdkVersions.AndroidApiLevelAuto;
                targetArchitectures = AndroidArchitecture.ARM64;
                ARCoreEnabled = false;
                appBundleSizeToValidate = 150;
                validateAppBundleSize = true;
                androidTVCompatibility = false;
                useAPKExpansionFiles = false;
                buildApkPerCpuArchitecture = false;
                useCustomKeystore = false;
                keystoreName = keystorePass = keyaliasName = keyaliasPass = "";
                securityBuild = false;
            }

            /// <summary>keystoreName made absolute; a relative name is under the project folder (the current directory).</summary>
            public static string GetAndroidKeystoreFullPath()
            {
                if (string.IsNullOrEmpty(keystoreName))
                    return keystoreName;
                return Path.GetFullPath(keystoreName).Replace('\\', '/');
            }

            public static string GetAndroidKeystoresDedicatedLocationKey() => "AndroidKeystoresDedicatedLocation";
        }
    }

    public static class EditorUserBuildSettings
    {
        public static AndroidBuildSystem androidBuildSystem { get; set; }
        public static bool buildAppBundle { get; set; }
        public static AndroidMinification androidReleaseMinification { get; set; }
        public static AndroidMinification androidDebugMinification { get; set; }
        public static bool instantGame { get; set; }

        static readonly Dictionary<string, string> s_PlatformSettings = new Dictionary<string, string>();

        static EditorUserBuildSettings() { Reset(); }

        public static void Reset()
        {
            androidBuildSystem = AndroidBuildSystem.Gradle;
            buildAppBundle = instantGame = false;
            androidReleaseMinification = androidDebugMinification = AndroidMinification.None;
            s_PlatformSettings.Clear();
        }

        public static string GetPlatformSettings(string platformName, string name) =>
            s_PlatformSettings.TryGetValue(platformName + "/" + name, out var v) ? v : "";

        public static void SetPlatformSettings(string platformName, string name, string value) =>
            s_PlatformSettings[platformName + "/" + name] = value;
    }

    /// <summary>Editor preferences: stores and returns what was set.</summary>
    public static class EditorPrefs
    {
        /// <summary>
        /// Values live only in memory for this process, while Unity's EditorPrefs keep them on disk
        /// between editor sessions.
        /// </summary>
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        static T Get<T>(string key, T defaultValue) => s_Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetString(string key, string value) => s_Values[key] = value;
        public static bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public static void SetBool(string key, bool value) => s_Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static void DeleteAll() => s_Values.Clear();
    }

    public static class Unsupported
    {
        public static bool sourceBuild;
        public static bool developerMode;
        public static bool IsSourceBuild() => sourceBuild;
        public static bool IsDeveloperMode() => developerMode;
    }

    /// <summary>An asset pack folder of the project; the driver registers them.</summary>
    public class AndroidAssetPackImporter
    {
        public static readonly List<AndroidAssetPackImporter> Registered = new List<AndroidAssetPackImporter>();

        public string assetPath { get; set; }

        public AndroidAssetPackImporter(string assetPath) { this.assetPath = assetPath; }

        public static AndroidAssetPackImporter[] GetAllImporters() => Registered.ToArray();
    }
}

namespace UnityEditor.Compilation
{
    public class Assembly
    {
        public string name { get; }
        public Assembly(string name) { this.name = name; }
    }

    public static class CompilationPipeline
    {
        /// <summary>The project's script assemblies; the driver sets them.</summary>
        public static readonly List<Assembly> Assemblies = new List<Assembly>();
        public static Assembly[] GetAssemblies() => Assemblies.ToArray();
    }
}

namespace UnityEditorInternal
{
    public static class InternalEditorUtility
    {
        /// <summary>
        /// These are settable and false until set, while Unity's are read-only and report how the
        /// editor is running.
        /// </summary>
        public static bool isHumanControllingUs { get; set; }
        public static bool inBatchMode { get; set; }
    }

    public enum RegistryView { Default, _32, _64 }

    public static class RegistryUtil
    {
        /// <summary>There is no registry here: the default is always the answer.</summary>
        public static string GetRegistryStringValue(string subKey, string valueName, string defaultValue, RegistryView view) => defaultValue;
    }
}

namespace UnityEditorInternal.VR
{
    public static class VREditor
    {
        public static readonly HashSet<BuildTargetGroup> VREnabledGroups = new HashSet<BuildTargetGroup>();
        public static bool GetVREnabledOnTargetGroup(BuildTargetGroup group) => VREnabledGroups.Contains(group);
    }
}

namespace UnityEngine
{
    public static class Application
    {
        public static bool isTestRun { get; set; }
        /// <summary>
        /// Settable here, while Unity's Application.platform and unityVersion are read-only and
        /// report the running editor.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxEditor;
        public static string unityVersion { get; set; } = "2019.4.0f1";
    }
}

namespace UnityEngine.Android
{
    public static class AndroidAssetPacks
    {
        public static string dataPackName => "DataAssetPack";
        public static string streamingAssetsPackName => "StreamingAssetsPack";
    }
}
