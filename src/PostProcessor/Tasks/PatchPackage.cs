/*
 * Sends a script-only patch to every deployment target so an installed app can pick up freshly
 * built code without a full reinstall. Execute fills a local PatchPackageTemp folder. For Mono it
 * gets the project's managed assemblies. For IL2CPP it gets the whole Managed tree, while
 * libil2cpp.so for each selected ABI is staged separately in PatchPackageNativeLibsTemp. Each
 * device then has its external cache folder, keyed by editor version and backend tag, deleted and
 * pushed again. For IL2CPP the native libraries also go into the app's internal cache, via
 * /data/local/tmp and a run-as copy. Device errors are rethrown as BuildFailedException.
 */
using System;
using UnityEditor;
using UnityEditor.Utils;
using UnityEditor.Build;
using UnityEditor.Android;
using System.IO;
using System.Diagnostics;
using UnityEditor.DeploymentTargets;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEditor.Compilation;
using UnityEditor.Modules;
using System.Collections.Generic;
using System.Linq;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class PatchPackage : IPostProcessorTask
    {
        public string Name { get { return "PatchPackage"; } }
        public event ProgressHandler OnProgress;

        /// <summary>
        /// Gives the external-storage root of the patch. PrepareDestinationPath later appends the
        /// editor version and backend, e.g. root /sdcard and package com.a.b give
        /// /sdcard/Android/data/com.a.b/cache/ScriptOnly/&lt;unityVersion&gt;/mono.
        /// </summary>
        internal static string GetScriptOnlyPath(AndroidDeviceInfo deviceInfo, string packageName)
        {
            string externalStorageRoot = deviceInfo.Device.ExternalStorageRoot;
            // Due to it being not possible to exec create directory on /sdcard/ folder, just use the /sdcard/Android/data/<packageName>/cache folder
            return externalStorageRoot + "/Android/data/" + packageName + "/cache/ScriptOnly";
        }

        /// <summary>
        /// Internal-storage counterpart used only for native libraries, which
        /// CopyNativeLibrariesToDevice writes through run-as.
        /// </summary>
        internal static string GetScriptOnlyNativePath(string packageName)
        {
            return "/data/data/" + packageName + "/cache/ScriptOnly";
        }

        /// <summary>
        /// Only top-level files of Managed are examined, and a file is copied when its name without
        /// extension equals a compilation pipeline assembly name. For example, Assembly-CSharp.dll
        /// and Assembly-CSharp.pdb both match "Assembly-CSharp", while a DLL whose name is not in
        /// that list is skipped.
        /// </summary>
        private void CopyMonoFiles(String stagingArea, String destinationPath)
        {
            String monoDirPath = Paths.Combine(stagingArea, "assets", "bin", "Data", "Managed");
            string[] allManagedFiles = Directory.GetFiles(monoDirPath);

            // Copy mono library
            // extract list of assemblies from compilation pipeline and convert these to 
            // the managed files that should have been built
            string[] assemblyNames = CompilationPipeline.GetAssemblies().Select(a => a.name).ToArray();

            Directory.CreateDirectory(Path.Combine(destinationPath, "Managed"));

            // only copy those managed files used to build for this assembly
            // avoids including assemblies built previously but no longer used
            foreach (var managedfile in allManagedFiles)
            {
                string file = Path.GetFileName(managedfile);

                if (!assemblyNames.Contains(Path.GetFileNameWithoutExtension(file)))
                {
                    continue;
                }
                FileUtil.CopyFileOrDirectory(managedfile, Paths.Combine(destinationPath, "Managed", file));
            }
        }

        /// <summary>
        /// Managed files keep their path relative to the Managed folder under destinationPath. .so
        /// files keep their path relative to the staging area under destinationPathSO, e.g.
        /// stagingArea/libs/arm64-v8a/libil2cpp.so becomes
        /// destinationPathSO/libs/arm64-v8a/libil2cpp.so.
        /// </summary>
        private void CopyIl2cppFiles(String stagingArea, String destinationPath, String destinationPathSO)
        {
            var filesToCopy = new List<string>();
            String il2cppDirPath = Paths.Combine(stagingArea, "assets", "bin", "Data", "Managed");

            // Managed assemblies + global-metadata.
            string[] allManagedFiles = Directory.GetFiles(il2cppDirPath, "*.*", SearchOption.AllDirectories);
            filesToCopy.AddRange(allManagedFiles);

            // Native libil2cpp.
            var target = PlayerSettings.Android.targetArchitectures;
            foreach (var dt in AndroidDevice.DeviceTypes)
            {
                // targetArchitectures is a bit mask, so ABIs whose bit is not selected get no
                // libil2cpp.so entry.
                if ((target & dt.TargetArchitecture) == 0)
                    continue;
                filesToCopy.Add(Paths.Combine(stagingArea, "libs", dt.ABI, "libil2cpp.so"));
            }

            foreach (var srcFile in filesToCopy)
            {
                var fileName = Path.GetFileName(srcFile);
                string targetFilePath;

                // The +1 in both Substring calls drops the separator after the prefix, so the
                // source path must begin with that prefix.
                if (Path.GetExtension(fileName).ToLower() == ".so")
                    targetFilePath = Path.Combine(destinationPathSO, srcFile.Substring(stagingArea.Length + 1));
                else
                    targetFilePath = Path.Combine(destinationPath, srcFile.Substring(il2cppDirPath.Length + 1));

                // Removes the file name and its separator to get the parent folder, which must
                // exist before the copy.
                Directory.CreateDirectory(targetFilePath.Substring(0, targetFilePath.Length - fileName.Length - 1));
                FileUtil.CopyFileOrDirectory(srcFile, targetFilePath);
            }
        }

        /// <summary>
        /// Backslashes are turned into forward slashes because the result is used as a path on the
        /// Android device.
        /// </summary>
        private string PrepareDestinationPath(string path, string scriptingBackend)
        {
            return Paths.Combine(path, Application.unityVersion, scriptingBackend).Replace("\\", "/");
        }

        private void CopyNativeLibrariesToDevice(AndroidDeviceInfo deviceInfo, string packageName, string scriptingBackendTag, string nativeLibrariesSrcPath)
        {
            string[] files = Directory.GetFiles(nativeLibrariesSrcPath, "*.so", SearchOption.AllDirectories);

            // With no .so files nothing on the device is changed, and its old internal copy is
            // left in place.
            if (files.Length == 0)
                return;

            // target path
            string tmpNativeDestPath = PrepareDestinationPath("/data/local/tmp/" + packageName + "_TEMP", scriptingBackendTag);
            string nativeDestPath = PrepareDestinationPath(GetScriptOnlyNativePath(packageName), scriptingBackendTag);

            try
            {
                // create empty destination directory
                deviceInfo.Device.DeleteDirectory(tmpNativeDestPath);

                // copy native libs
                deviceInfo.Device.Push(nativeLibrariesSrcPath, tmpNativeDestPath);

                // Removes the previous internal copy so libraries dropped from this build do not
                // stay on the device.
                deviceInfo.Device.ExecShellCommand(packageName, "rm -f -rR " + nativeDestPath, "Failed to remove directory: " + nativeDestPath);

                HashSet<string> destinations = new HashSet<string>();

                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    // Takes the part between the source root and the file name, e.g.
                    // root/libs/arm64-v8a/libil2cpp.so gives libs/arm64-v8a. The HashSet ensures
                    // each folder is created only once even when it holds several libraries.
                    var targetDirectory = Path.Combine(nativeDestPath, file.Substring(nativeLibrariesSrcPath.Length + 1, file.Length - nativeLibrariesSrcPath.Length - 1 - fileName.Length - 1));
                    destinations.Add(targetDirectory.Replace("\\", "/"));
                }

                // create multiple directories
                foreach (var dir in destinations)
                {
                    deviceInfo.Device.ExecShellCommand(packageName, "mkdir -p " + dir, "Failed to create directory: " + dir);
                }

                // copy files to the right place
                foreach (var file in files)
                {
                    var location = file.Substring(nativeLibrariesSrcPath.Length + 1);

                    // path to file on device that was copied before using adb push. This is a shell accessible place.
                    var src = Path.Combine(tmpNativeDestPath, location).Replace("\\", "/");

                    // app's internal storage directory on device where we want it must be
                    var target = Path.Combine(nativeDestPath, location).Replace("\\", "/");

                    // Reads the pushed file from the shell-readable temp folder and pipes it into
                    // a shell started with run-as for the package, so the file is written into the
                    // app's private directory. The outer double quotes keep the whole pipeline as
                    // one shell argument.
                    var cmd = "\"cat " + src + " | run-as " + packageName + " sh -c 'cat > " + target + "'\"";
                    deviceInfo.Device.Exec(new[] { "shell", cmd }, "Failed to set proper security for file");
                }
            }
            catch (Exception ex)
            {
                // Any failure during the native copy, including one from a single file, stops the
                // build.
                throw new BuildFailedException("Error while pushing native libraries." + ex.Message);
            }
        }

        public void Execute(PostProcessorContext context)
        {
            string stagingArea = context.Get<string>(Constants.StagingArea);
            string newAssemblyTempPath = Paths.Combine(stagingArea, "PatchPackageTemp");
            string nativeLibrariesTempPath = Paths.Combine(stagingArea, "PatchPackageNativeLibsTemp");
            Directory.CreateDirectory(newAssemblyTempPath);

            // Writes the current UTC tick count, so every patch carries a different patch.config
            // even when the assemblies have not changed.
            File.WriteAllText(Path.Combine(newAssemblyTempPath, "patch.config"), "patchDate=" + DateTime.UtcNow.Ticks);
            var scriptingBackend = context.Get<ScriptingImplementation>(Constants.ScriptingBackend);
            // The tag names the backend folder in both device paths, so patches for Mono and
            // IL2CPP never share a location.
            string scriptingBackendTag = "";
            if (scriptingBackend == ScriptingImplementation.Mono2x)
            {
                scriptingBackendTag = "mono";
                CopyMonoFiles(stagingArea, newAssemblyTempPath);
            }
            else if (scriptingBackend == ScriptingImplementation.IL2CPP)
            {
                scriptingBackendTag = "il2cpp";
                CopyIl2cppFiles(stagingArea, newAssemblyTempPath, nativeLibrariesTempPath);
            }
            else
                throw new BuildFailedException(Name + " task is only supported for Mono & il2cpp.");

            var deploymentTargets = context.Get<List<DeploymentTargetId>>("DeploymentTargets");

            var extension = ModuleManager.GetDeploymentTargetsExtension(BuildTargetGroup.Android, context.Get<BuildTarget>(Constants.BuildTarget));
            var mainContext = (AndroidDeploymentTargetsExtension.AndroidDeploymentTargetsMainThreadContext)extension.GetMainThreadContext(true);
            for (int i = 0; i < deploymentTargets.Count; i++)
            {
                OnProgress?.Invoke(this, "Pushing assemblies to " + deploymentTargets[i].id);

                var deviceInfo = new AndroidDeviceInfo(mainContext.ADB, (string)deploymentTargets[i]);
                var packageName = context.Get<string>("PackageName");
                // The path is built per device because the external-storage root is read from each
                // device.
                var scriptOnlyPathDest = PrepareDestinationPath(GetScriptOnlyPath(deviceInfo, packageName), scriptingBackendTag);

                try
                {
                    // Deleting first makes the device folder hold exactly this patch, not a mix
                    // with older files.
                    deviceInfo.Device.DeleteDirectory(scriptOnlyPathDest);
                    deviceInfo.Device.Push(newAssemblyTempPath, scriptOnlyPathDest);

                }
                catch (Exception ex)
                {
                    throw new BuildFailedException(string.Format("Error while pushing assemblies from {0} to {1} on device {2}. {3}", newAssemblyTempPath, scriptOnlyPathDest, deploymentTargets[i].id, ex.Message));
                }

                // Mono patches carry no native libraries, so only IL2CPP needs the
                // internal-storage copy.
                if (scriptingBackend == ScriptingImplementation.IL2CPP)
                    CopyNativeLibrariesToDevice(deviceInfo, packageName, scriptingBackendTag, nativeLibrariesTempPath);
            }
        }
    }
}
