/*
 * Checks each deployment target before a script-only patch is pushed: the app must already be
 * installed with a native library folder that fits the current backend and, for IL2CPP, the
 * selected CPU architectures. Execute asks the device for the package path, derives its lib folder
 * and lists it recursively. The listing text is the only input to both validators, which match
 * substrings in it. When the listing cannot be read, the device gets only a warning and its
 * library checks are skipped. A missing package or failed validation stops the build, and a device
 * command failure is wrapped in a BuildFailedException naming the target.
 */
using System;
using UnityEditor;
using UnityEditor.Utils;
using UnityEditor.Build;
using UnityEditor.Android;
using System.Diagnostics;
using UnityEditor.DeploymentTargets;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEditor.Modules;
using System.Collections.Generic;
using System.Linq;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class PatchPackageValidation : IPostProcessorTask
    {
        public string Name { get { return "PatchPackageValidation"; } }
        public event ProgressHandler OnProgress;

        /// <summary>
        /// A recursive ls prints a header such as ".../lib/arm64:" for each subfolder, so matching
        /// "/lib/" + NDK name + ":" finds an installed ABI folder. The build fails when the
        /// installed app has a folder for an ABI whose bit is not set in the selected
        /// architectures. The joined name list is used only in the message.
        /// </summary>
        public void ValidateCPUArchitecture(AndroidDevice device, string packageLibPath, string packageLibContents)
        {
            var targetArchitectures = PlayerSettings.Android.targetArchitectures;
            string targetArchitectureNames = String.Join(", ",
                AndroidDevice.DeviceTypes.Where(m => (targetArchitectures & m.TargetArchitecture) != 0).Select(m => m.Architecture).ToArray());

            foreach (var dt in AndroidDevice.DeviceTypes)
            {
                if (packageLibContents.Contains("/lib/" + dt.NDKArchitecture + ":") &&
                   (targetArchitectures & dt.TargetArchitecture) == 0)
                    throw new BuildFailedException("Application " +
                                                   PlayerSettings.applicationIdentifier +
                                                   " expects CPU architecture " + dt.Architecture +
                                                   ", but you have only '" + targetArchitectureNames + "' selected, " +
                                                   packageLibPath + " on " + device.Id +
                                                   " contents: " + packageLibContents);
            }
        }

        public void ValidatePackageScriptingBackend(AndroidDevice device, ScriptingImplementation scriptingImplementation, string packageLibPath, string packageLibContents)
        {
            switch (scriptingImplementation)
            {
                case ScriptingImplementation.Mono2x:
                    // A plain substring test, so "libmono" anywhere in the listing passes, in any
                    // folder or file name.
                    if (!packageLibContents.Contains("libmono"))
                        throw new BuildFailedException("Failed to locate mono library in " +
                                                         packageLibPath + " on " + device.Id +
                                                         ", contents: " + packageLibContents);
                    break;
                case ScriptingImplementation.IL2CPP:
                    if (!packageLibContents.Contains("libil2cpp"))
                        throw new BuildFailedException("Failed to locate il2cpp library in " + packageLibPath +
                                                       " on " + device.Id +
                                                       ", contents: " + packageLibContents);
                    break;
                default:
                    // Only Mono and IL2CPP can pass; any other backend fails for every device that
                    // got this far.
                    throw new BuildFailedException("Unknown scripting backend: " + scriptingImplementation);
            }
        }

        public void Execute(PostProcessorContext context)
        {
            ScriptingImplementation scriptingBackend = context.Get<ScriptingImplementation>(Constants.ScriptingBackend);
            var deploymentTargets = context.Get<List<DeploymentTargetId>>("DeploymentTargets");
            var extension = ModuleManager.GetDeploymentTargetsExtension(BuildTargetGroup.Android, context.Get<BuildTarget>(Constants.BuildTarget));
            var mainContext = (AndroidDeploymentTargetsExtension.AndroidDeploymentTargetsMainThreadContext)extension.GetMainThreadContext(true);

            for (int i = 0; i < deploymentTargets.Count; i++)
            {
                OnProgress?.Invoke(this, "Checking if we can patch package on " + deploymentTargets[i].id);

                try
                {
                    var deviceInfo = new AndroidDeviceInfo(mainContext.ADB, (string)deploymentTargets[i]);
                    // This BuildFailedException is not a CommandInvokationFailure, so it passes
                    // the outer catch unchanged.
                    if (!deviceInfo.Device.IsPackageInstalled(PlayerSettings.applicationIdentifier))
                    {
                        throw new BuildFailedException("Failed to find package " + PlayerSettings.applicationIdentifier +
                                                       " on device (targetId: " + deploymentTargets[i].id +
                                                       "), install it first without ScriptOnly option.");
                    }

                    string packageLibContents = string.Empty;
                    string packageLibPath = string.Empty;

                    try
                    {
                        const string prefix = "package:";
                        packageLibPath = deviceInfo.Device.GetPackagePath(PlayerSettings.applicationIdentifier);
                        // Removes the "package:" prefix and everything from the last "/" onward,
                        // then adds "/lib". For example, "package:/data/app/com.a.b-1/base.apk"
                        // becomes "/data/app/com.a.b-1/lib".
                        packageLibPath = packageLibPath.Substring(prefix.Length, packageLibPath.LastIndexOf("/") - prefix.Length) + "/lib";
                        // The listing is run with the application identifier, which is also passed
                        // to the package checks above.
                        packageLibContents = deviceInfo.Device.ExecShellCommand(PlayerSettings.applicationIdentifier, "ls " + packageLibPath + " -R", "Failed to query contents of " + packageLibPath);
                    }
                    catch (Exception ex)
                    {
                        // Some devices have known issues with ls -R (for example Video Fit) so lets make this step non blocking
                        Debug.LogWarning("Failed to validate contents of a package '" + PlayerSettings.applicationIdentifier + "', " +
                            "lib path '" + packageLibPath + "', error:\n" + ex.Message);

                        // Skip the lib checks for this device and go on with the next one.
                        continue;
                    }

                    // Echoes the listing to the console so a failed check can be compared with
                    // what the device reported.
                    Console.WriteLine("Displaying " + packageLibPath + " on " + deviceInfo.Device.Id + " contents:");
                    Console.WriteLine(packageLibContents);
                    Console.WriteLine("Finished displaying the contents");

                    ValidatePackageScriptingBackend(deviceInfo.Device, scriptingBackend, packageLibPath, packageLibContents);

                    // CPU architecture is checked only for IL2CPP, since only that backend's patch
                    // ships per-ABI native libraries.
                    if (scriptingBackend == ScriptingImplementation.IL2CPP)
                        ValidateCPUArchitecture(deviceInfo.Device, packageLibPath, packageLibContents);
                }
                catch (CommandInvokationFailure ex)
                {
                    // Adds the target id to the message. Failures during the lib listing never
                    // reach here because the inner catch handles them first.
                    throw new BuildFailedException("Failed to communicate with device (targetId: " + deploymentTargets[i].id + ")." + ex.Message);
                }
            }
        }
    }
}
