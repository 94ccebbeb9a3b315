/*
 * Copies the mapping file produced by the Gradle build next to the build output when the
 * minification setting for the current build mode equals 1. If that file is missing, it logs a
 * warning instead.
 */
using System.IO;
using UnityEditor;
using UnityEditor.Utils;
using UnityEditorInternal;
using System.Runtime.InteropServices;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using System.CodeDom.Compiler;
using UnityEditor.Android;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    class ProcessMappingFile : IPostProcessorTask
    {
        public string Name { get { return "Processing Mapping File"; } }
        public event ProgressHandler OnProgress = null;

        public void Execute(PostProcessorContext context)
        {
            if (OnProgress != null)
                OnProgress(this, "Moving Mapping File");


            bool developmentPlayer = context.Get<bool>(Constants.DevelopmentPlayer);
            int minification = context.Get<int>("Minification");
            // Minification packs two settings: bits 0-1 hold release, and the remaining bits hold
            // development. For example, 6 (binary 110) gives release 2 and development 1.
            int releaseMinification = minification & 3;
            int developmentMinification = minification >> 2;

            // The task proceeds only when the setting for the current mode is 1; && binds tighter
            // than ||, so each half tests one mode.
            if (developmentPlayer && (developmentMinification != 1) || (!developmentPlayer && (releaseMinification != 1)))
                return;
            // The path is relative to the project folder, and the debug or release subfolder
            // follows the build mode.
            string mappingFilePath = Paths.Combine("Temp", "gradleOut", "launcher", "build", "outputs", "mapping", developmentPlayer ? "debug" : "release", "mapping.txt");
            string installPath = context.Get<string>(Constants.InstallPath);
            string mappingFileNamePre = "";
            bool buildApkPerCpuArchitecture = context.Get<bool>("BuildApkPerCpuArchitecture");
            // For a single output file, installPath is a file path, e.g. out/Game.apk leads to
            // out/Game_mapping.txt. Per-architecture builds treat installPath as a directory and
            // use plain mapping.txt.
            if(!buildApkPerCpuArchitecture)
            {
                // Add name of build file to the mapping file name to distinguish between different mapping files
                mappingFileNamePre = Path.GetFileNameWithoutExtension(installPath) + "_";
                installPath = Path.GetDirectoryName(installPath);
            }
            string finalMappingPath = Path.Combine(installPath, mappingFileNamePre + "mapping.txt");
            // An older mapping file is deleted first, so File.Copy without overwrite does not fail
            // and a missing source leaves no stale file behind.
            if (File.Exists(finalMappingPath))
                File.Delete(finalMappingPath);
            if(File.Exists(mappingFilePath))
                File.Copy(mappingFilePath, finalMappingPath);
            else
            {
                var buildMode = developmentPlayer ? "debug" : "release";
                UnityEngine.Debug.LogWarning("Failed to copy mapping file to " + finalMappingPath + ". Proguard is enabled for " + buildMode + " build, but the mapping file does not exist at " + mappingFilePath);
            }
        }
    }
}
