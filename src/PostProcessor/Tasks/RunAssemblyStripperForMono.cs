/*
 * Runs managed code stripping for Mono Android builds and does nothing for other scripting
 * backends. It reads the target, the used-class registry and the build report from the context. It
 * stages the platform native link XML into the staging Data folder and then calls the Mono
 * stripper with the stripping level from player settings.
 */
using UnityEditor;
using UnityEditor.Utils;
using UnityEditorInternal;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using System.CodeDom.Compiler;
using UnityEditor.Android;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    class RunAssemblyStripperForMono : IPostProcessorTask
    {
        public string Name { get { return "Managed Stripping: (Mono)"; } }
        public event ProgressHandler OnProgress = null;

        public void Execute(PostProcessorContext context)
        {
            var backend = context.Get<ScriptingImplementation>(Constants.ScriptingBackend);
            if(backend != ScriptingImplementation.Mono2x)
                return;

            var buildTarget = context.Get<BuildTarget>(Constants.BuildTarget);
            var classRegistry = context.Get<RuntimeClassRegistry>(Constants.UsedClassRegistry);
            BuildTargetGroup group = BuildPipeline.GetBuildTargetGroup(buildTarget);
            // The stripping level comes from player settings for the target's group, not from the
            // context.
            ManagedStrippingLevel managedStrippingLevel = PlayerSettings.GetManagedStrippingLevel(group);
            BuildReport buildReport = context.Get<BuildReport>("BuildReport");

            if (OnProgress != null)
                    OnProgress(this, "Running managed code stripper");
            
            string stagingDataDir = Paths.Combine("Temp", "StagingArea", "Data");
            // Copies the build tools' AndroidNativeLink.xml under a new name into
            // Temp/StagingArea/Data, a path relative to the project rather than the context's
            // staging area, before the stripper is called.
            FileUtil.CopyFileOrDirectory(Paths.Combine(BuildPipeline.GetBuildToolsDirectory(buildTarget), "AndroidNativeLink.xml"), Paths.Combine(stagingDataDir, "platform_native_link.xml"));
            AssemblyStripper.StripForMonoBackend(buildTarget, classRegistry, managedStrippingLevel, buildReport);
        }
    }
}
