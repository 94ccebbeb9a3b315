// Does the editor's part only: loads the Android module, runs its build postprocessor on a staged
// player, then lists the connected devices with their compatibility.
// Usage: EditorHost <staging folder> <install path>
using System;
using System.IO;
using UnityEditor;
using UnityEditor.Modules;

class EditorHost
{
    /// <summary>
    /// Exits with 2 on a wrong argument count and 0 once every device is listed.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: EditorHost <staging folder> <install path>");
            return 2;
        }

        var root = AppContext.BaseDirectory;
        // Walks up from the executable's folder, one parent at a time, until a folder holding
        // stubs/editor is found.
        while (!Directory.Exists(Path.Combine(root, "stubs", "editor")))
            root = Path.GetDirectoryName(root);
        Environment.SetEnvironmentVariable("EDITOR_ROOT", Path.Combine(root, "stubs", "editor"));

        ModuleManager.LoadAndroidModule();
        var postprocessor = ModuleManager.GetBuildPostProcessor(BuildTargetGroup.Android, BuildTarget.Android);
        // PrepareForBuild runs before PostProcess, so a custom main template is upgraded, or the
        // build stopped, before any task runs.
        postprocessor.PrepareForBuild(BuildOptions.None, BuildTarget.Android);
        var stagingArea = Path.GetFullPath(args[0]);
        postprocessor.PostProcess(new BuildPostProcessArgs
        {
            target = BuildTarget.Android,
            stagingArea = stagingArea,
            stagingAreaData = Path.Combine(stagingArea, "Data"),
            installPath = Path.GetFullPath(args[1]),
            options = BuildOptions.None,
            usedClassRegistry = new UnityEditor.RuntimeClassRegistry(),
            report = new UnityEditor.Build.Reporting.BuildReport()
        }, out var properties);
        Console.WriteLine("Build post-processed: " + stagingArea);

        var devices = ModuleManager.GetDeploymentTargetsExtension(BuildTargetGroup.Android, BuildTarget.Android);
        // Passing true starts the adb server here, before the first device is listed.
        var context = devices.GetMainThreadContext(true);
        foreach (var target in devices.GetKnownTargets(context))
        {
            // The editor asks only ready devices for their info.
            if (target.status != UnityEditor.DeploymentTargets.DeploymentTargetStatus.Ready)
            {
                Console.WriteLine("{0} [{1}] not ready", target.id, target.status);
                continue;
            }
            var info = devices.GetTargetInfo(context, target.id);
            // The requirements come from this build's properties, so each device is checked
            // against the player just post-processed.
            var check = info.CheckTarget(properties.GetTargetRequirements());
            Console.WriteLine("{0} [{1}] {2}", info.GetDisplayName(), target.status,
                check.compatible ? "compatible" : "incompatible: " + check.message);
        }
        return 0;
    }
}
