/*
 * Turns a staged player into an Android build in two calls. PrepareForBuild comes first and may
 * upgrade a custom Gradle main template. PostProcess then collects the build arguments and player
 * settings into one PostProcessorContext keyed by name. It chooses a task list for a patch or full
 * build and runs those tasks in order against that shared context. The returned properties carry
 * the package name, launch activity, paths and target requirements, which the deployment extension
 * later reads to check, install and start the build on a device.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor.Android.PostProcessor;
using UnityEditor.Android.PostProcessor.Tasks;
using UnityEditor.DeploymentTargets;
using UnityEditor.Modules;

namespace UnityEditor.Android
{
    /// <summary>
    /// Runs the Android post-processing tasks on the staged player and hands back what running
    /// the build on a device needs.
    /// </summary>
    internal class AndroidBuildPostprocessor : IBuildPostprocessor
    {
        /// <summary>
        /// Relative path, so File.Exists and the read and write below resolve it against the
        /// process's current directory.
        /// </summary>
        private const string kMainTemplatePath = "Assets/Plugins/Android/mainTemplate.gradle";
        /// <summary>
        /// The same name goes into the context and into the returned properties, where
        /// LaunchBuildOnTarget joins it to the package name for `am start -n`.
        /// </summary>
        private const string kActivityWithLaunchIntent = "com.unity3d.player.UnityPlayerActivity";

        /// <summary>
        /// A custom main template that still applies the application plugin is upgraded to a
        /// library template, once the user agrees; a refusal stops the build.
        /// </summary>
        public void PrepareForBuild(BuildOptions options, BuildTarget target)
        {
            // Without a custom main template there is nothing to upgrade.
            if (!File.Exists(kMainTemplatePath))
                return;
            var contents = File.ReadAllText(kMainTemplatePath);
            if (!GradleTemplateUpdater.UpdateToLibraryNeeded(contents))
                return;

            // DisplayDialog returns true only for the "Upgrade" button; "Cancel" leads to
            // AbortBuild.
            if (!EditorUtility.DisplayDialog("Upgrade Gradle template",
                kMainTemplatePath + " applies the application plugin. It must become a library template to build. Upgrade it now?",
                "Upgrade", "Cancel"))
                CancelPostProcess.AbortBuild("Gradle template not upgraded", kMainTemplatePath + " must be upgraded to build the player.");

            // Overwrites the template in place with the upgraded text, so the project keeps the
            // change for later builds.
            File.WriteAllText(kMainTemplatePath, GradleTemplateUpdater.UpdateGradleTemplateToLibrary(contents));
        }

        public void PostProcess(BuildPostProcessArgs args, out BuildProperties outProperties)
        {
            // These three settings decide the packaging flags below. For example, with expansion
            // files on and an App Bundle, UseObb is false while ProcessAssetPacks and
            // CreateCoreAssetPacks are true. Without an App Bundle only UseObb can be true.
            var appBundle = EditorUserBuildSettings.buildAppBundle;
            var splitBinary = PlayerSettings.Android.useAPKExpansionFiles;
            var patchBuild = (args.options & BuildOptions.PatchPackage) != 0;

            // Tasks read their inputs from this context by key, some keys from Constants and some
            // plain strings, so a renamed key here must match the task that reads it.
            var context = new PostProcessorContext();
            context.Set(Constants.StagingArea, args.stagingArea);
            context.Set("StagingAreaData", args.stagingAreaData);
            context.Set(Constants.InstallPath, args.installPath);
            context.Set(Constants.BuildTarget, args.target);
            context.Set("BuildReport", args.report);
            context.Set(Constants.UsedClassRegistry, args.usedClassRegistry);
            context.Set(Constants.DevelopmentPlayer, (args.options & BuildOptions.Development) != 0);
            context.Set(Constants.ScriptingBackend, PlayerSettings.GetScriptingBackend(BuildTargetGroup.Android));
            context.Set(Constants.TargetArchitectures, PlayerSettings.Android.targetArchitectures);
            context.Set(Constants.StripEngineCode, PlayerSettings.stripEngineCode);
            // Maps each device type's lower-cased architecture to the .a files under libs/<ABI>.
            // ToDictionary throws if two device types share a lower-cased architecture.
            context.Set(Constants.StaticLibraries, AndroidDevice.DeviceTypes.ToDictionary(
                d => d.Architecture.ToLowerInvariant(),
                d => AndroidFileLocator.Find("Assets/Plugins/Android/libs/" + d.ABI + "/*.a").ToList()));
            context.Set(Constants.ActivityWithLaunchIntent, kActivityWithLaunchIntent);
            context.Set("PackageName", PlayerSettings.applicationIdentifier);
            context.Set("UseObb", splitBinary && !appBundle);
            context.Set("ProcessAssetPacks", appBundle);
            context.Set("CreateCoreAssetPacks", splitBinary && appBundle);
            // Packs both minification settings into one int: release in the low two bits, debug
            // shifted into the next two. Release 1 and debug 2 give 1 | (2 << 2) = 9. A value
            // above 3 would run into the debug bits.
            context.Set("Minification", (int)EditorUserBuildSettings.androidReleaseMinification | ((int)EditorUserBuildSettings.androidDebugMinification << 2));
            context.Set("BuildApkPerCpuArchitecture", PlayerSettings.Android.buildApkPerCpuArchitecture);
            // The key is set only for the Visual Studio build system; otherwise the context has no
            // SDKTools entry.
            if (EditorUserBuildSettings.androidBuildSystem == AndroidBuildSystem.VisualStudio)
                context.Set("SDKTools", new VisualStudioAndroidSDKTools());
            // Only patch builds query devices. ReadyDevices starts the adb server through
            // GetMainThreadContext(true).
            if (patchBuild)
                context.Set("DeploymentTargets", ReadyDevices(args.target));

            if (PlayerSettings.Android.androidTVCompatibility)
            {
                // The banner is imprinted in place, with the same path as source and destination.
                // A staging area without it is skipped.
                var banner = Path.Combine(args.stagingArea, "res", "drawable-xhdpi", "app_banner.png");
                if (File.Exists(banner))
                    AndroidBannerUtility.ImprintProductName(banner, banner, PlayerSettings.productName);
            }

            // Tasks run in list order, so a task can rely on context values that earlier tasks
            // set.
            RunTasks(CreateTasks(patchBuild, appBundle), context);

            // Built after the tasks succeed. TargetRequirements is what CheckTarget later casts
            // back to AndroidDeploymentTargetRequirements.
            outProperties = new AndroidBuildProperties
            {
                PackageName = PlayerSettings.applicationIdentifier,
                ActivityWithLaunchIntent = kActivityWithLaunchIntent,
                StagingArea = args.stagingArea,
                InstallPath = args.installPath,
                BuildAppBundle = appBundle,
                TargetRequirements = new AndroidDeploymentTargetRequirements(args.target)
            };
        }

        private static List<DeploymentTargetId> ReadyDevices(BuildTarget target)
        {
            var extension = ModuleManager.GetDeploymentTargetsExtension(BuildTargetGroup.Android, target);
            // Keeps only devices in the Ready state, which GetKnownTargets gives to devices adb
            // lists as "device".
            return extension.GetKnownTargets(extension.GetMainThreadContext(true))
                .Where(t => t.status == DeploymentTargetStatus.Ready)
                .Select(t => t.id)
                .ToList();
        }

        /// <summary>
        /// A patch build only pushes the new scripts to the devices; a full build packages the
        /// player.
        /// </summary>
        private static List<IPostProcessorTask> CreateTasks(bool patchBuild, bool appBundle)
        {
            // Checks and managed-code preparation run first for both patch and full builds.
            var tasks = new List<IPostProcessorTask>
            {
                new CheckAndroidJDK(),
                new CheckAndroidNDK(),
                new CheckGraphicsAPIs(),
                new PrepareManagedResources(),
                new RunAssemblyStripperForMono()
            };
            // Returns early, so a patch build never builds the shared library or packages the
            // player.
            if (patchBuild)
            {
                tasks.Add(new PatchPackageValidation());
                tasks.Add(new PatchPackage());
                return tasks;
            }

            // Optional tasks are inserted at fixed points, so ProcessMappingFile and UploadSymbols
            // always run last.
            tasks.Add(new BuildSharedLibrary());
            if (PlayerSettings.Android.securityBuild)
                tasks.Add(new SecurityBuild());
            tasks.Add(new OBBExpansion());
            tasks.Add(new PreparePlayAssetPacks());
            if (EditorUserBuildSettings.instantGame)
                tasks.Add(new GenerateIGActivity());
            if (EditorUserBuildSettings.androidBuildSystem == AndroidBuildSystem.VisualStudio)
                tasks.Add(new BuildVisualStudioProject());
            tasks.Add(new ProcessMappingFile());
            // The size check runs only for App Bundles with validation turned on.
            if (appBundle && PlayerSettings.Android.validateAppBundleSize)
                tasks.Add(new CheckApksSize());
            tasks.Add(new UploadSymbols());
            return tasks;
        }

        private static void RunTasks(List<IPostProcessorTask> tasks, PostProcessorContext context)
        {
            try
            {
                for (var i = 0; i < tasks.Count; i++)
                {
                    // Computed before the task runs. With five tasks the third reports 0.4, and
                    // the bar never reaches 1.
                    var progress = (float)i / tasks.Count;
                    // `progress` is declared inside the loop, so each handler keeps its own task's
                    // value rather than the last one.
                    tasks[i].OnProgress += (task, message) => EditorUtility.DisplayProgressBar("Building Player", task.Name + ": " + message, progress);
                    tasks[i].Execute(context);
                }
            }
            finally
            {
                // Runs even when a task throws, so a failed build leaves no progress bar open.
                EditorUtility.ClearProgressBar();
            }
        }
    }
}
