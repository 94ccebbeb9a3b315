// Stands in for the host editor: the module interfaces through which the editor loads a platform
// extension, and the ModuleManager that finds the Android module and hands out what it creates.
using System;
using System.Linq;
using System.Reflection;
using UnityEditor.Build.Reporting;
using UnityEditor.DeploymentTargets;
using UnityEditorInternal;

namespace UnityEditor.Modules
{
    public interface IPlatformSupportModule
    {
        string TargetName { get; }
        void OnLoad();
        IBuildPostprocessor CreateBuildPostprocessor();
        IDeploymentTargetsExtension CreateDeploymentTargetsExtension();
        ITextureImportSettingsExtension CreateTextureImportSettingsExtension();
        BaseUnityLinkerPlatformProvider CreateUnityLinkerPlatformProvider(BuildTarget target);
    }

    /// <summary>What the editor hands the postprocessor once the player's data is staged.</summary>
    public struct BuildPostProcessArgs
    {
        public BuildTarget target;
        public string stagingArea;
        public string stagingAreaData;
        public string installPath;
        public BuildOptions options;
        public RuntimeClassRegistry usedClassRegistry;
        public BuildReport report;
    }

    /// <summary>What a platform hands back for running the build on a device.</summary>
    public abstract class BuildProperties
    {
        public abstract DeploymentTargetRequirements GetTargetRequirements();
    }

    public interface IBuildPostprocessor
    {
        void PrepareForBuild(BuildOptions options, BuildTarget target);
        void PostProcess(BuildPostProcessArgs args, out BuildProperties outProperties);
    }

    public interface ITextureImportSettingsExtension
    {
        void ShowImportSettings(Editor baseEditor, TextureImportPlatformSettings platformSettings);
    }

    public interface IDeploymentTargetsMainThreadContext
    {
    }

    public interface IDeploymentTargetsExtension
    {
        IDeploymentTargetsMainThreadContext GetMainThreadContext(bool setup);
        DeploymentTargetIdAndStatus[] GetKnownTargets(IDeploymentTargetsMainThreadContext context);
        IDeploymentTargetInfo GetTargetInfo(IDeploymentTargetsMainThreadContext context, DeploymentTargetId targetId);
        DeploymentTargetLogger GetTargetLogger(IDeploymentTargetsMainThreadContext context, DeploymentTargetId targetId);
        void LaunchBuildOnTarget(IDeploymentTargetsMainThreadContext context, BuildProperties buildProperties, DeploymentTargetId targetId);
    }

    public static class ModuleManager
    {
        static IPlatformSupportModule s_Module;
        static IBuildPostprocessor s_Postprocessor;
        static IDeploymentTargetsExtension s_DeploymentTargets;
        static ITextureImportSettingsExtension s_TextureImportSettings;

        /// <summary>Finds the Android module in the extension assembly and calls its OnLoad once.</summary>
        public static IPlatformSupportModule LoadAndroidModule(string assemblyName = "AndroidExtensions")
        {
            if (s_Module != null)
                return s_Module;
            var type = Assembly.Load(assemblyName).GetTypes().First(t => typeof(IPlatformSupportModule).IsAssignableFrom(t) && !t.IsAbstract);
            var module = (IPlatformSupportModule)Activator.CreateInstance(type, true);
            if (module.TargetName != "Android")
                throw new InvalidOperationException("Not the Android module: " + module.TargetName);
            module.OnLoad();
            return s_Module = module;
        }

        /// <summary>
        /// Only Android has a module in this stub, and any other target throws
        /// NotSupportedException, while the editor's ModuleManager serves each installed platform.
        /// </summary>
        static IPlatformSupportModule Module(BuildTarget target)
        {
            if (target != BuildTarget.Android)
                throw new NotSupportedException("No module for " + target);
            return LoadAndroidModule();
        }

        public static IBuildPostprocessor GetBuildPostProcessor(BuildTargetGroup group, BuildTarget target)
        {
            return s_Postprocessor ?? (s_Postprocessor = Module(target).CreateBuildPostprocessor());
        }

        public static IDeploymentTargetsExtension GetDeploymentTargetsExtension(BuildTargetGroup group, BuildTarget target)
        {
            return s_DeploymentTargets ?? (s_DeploymentTargets = Module(target).CreateDeploymentTargetsExtension());
        }

        public static ITextureImportSettingsExtension GetTextureImportSettingsExtension(BuildTarget target)
        {
            return s_TextureImportSettings ?? (s_TextureImportSettings = Module(target).CreateTextureImportSettingsExtension());
        }

        public static BaseUnityLinkerPlatformProvider GetUnityLinkerPlatformProvider(BuildTarget target)
        {
            return Module(target).CreateUnityLinkerPlatformProvider(target);
        }
    }
}
