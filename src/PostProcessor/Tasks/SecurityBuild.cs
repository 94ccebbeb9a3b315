/*
 * Runs an external protection tool on the staged scripting output of an Android build, then copies
 * per-architecture runtime libraries into the staging libs folders. Execute sets the shared path
 * fields and architectures and dispatches by backend. Mono protects Assembly-CSharp.dll through a
 * temp folder, while IL2CPP protects global-metadata.dat into its own Metadata folder. A tool run
 * succeeds only if its lower-cased output contains "protect ok"; any other result throws
 * BuildFailedException.
 */
using System;
using System.IO;
using UnityEditor;
using UnityEditor.Utils;
using System.Collections.Generic;
using UnityEditor.Android.PostProcessor;
using UnityEditor.Android;
using System.Diagnostics;
using UnityEngine;
using UnityEditorInternal;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using System.CodeDom.Compiler;
namespace UnityEditor.Android.PostProcessor.Tasks
{
    class SecurityBuild : IPostProcessorTask
    {
        string stagingArea;
        string assetsData;
        string assetsDataData;
        string managedDlls;
        static string USER_ASSEMBLY_NAME = "Assembly-CSharp.dll";
        static string GLOBAL_METADATA_NAME = "global-metadata.dat";
        string editorSecurityTool;
        string tempOutputDir;

        public string Name { get { return "SecurityBuild"; } }
        public event ProgressHandler OnProgress = null;
        /// <summary>
        /// Set in Execute and read by GetArchitectureNames, so it is in place before either backend
        /// method runs.
        /// </summary>
        AndroidArchitecture targetArchitectures;

        public void Execute(PostProcessorContext context)
        {
            var backend = context.Get<ScriptingImplementation>(Constants.ScriptingBackend);
            targetArchitectures = context.Get<AndroidArchitecture>(Constants.TargetArchitectures);
            // With no architectures selected, the task returns before any progress report or tool
            // run.
            if(targetArchitectures == AndroidArchitecture.None)
                return;        
            if (OnProgress != null)
                    OnProgress(this, "Generating security build");

            stagingArea = context.Get<string>(Constants.StagingArea);
            assetsData = Paths.Combine(stagingArea, "assets");
            assetsDataData = Paths.Combine(assetsData, "bin", "Data");
            managedDlls = Paths.Combine(assetsDataData, "Managed");
            editorSecurityTool = Paths.Combine(EditorApplication.applicationContentsPath, "Tools", "SecurityTools");
            tempOutputDir = Path.Combine(stagingArea, "securityTemp");
            // Backends other than Mono and IL2CPP are left untouched.
            if(backend == ScriptingImplementation.Mono2x)
                ProcessMono2x();
            else if(backend == ScriptingImplementation.IL2CPP)
                ProcessIl2Cpp();
        
        }

        /// <summary>
        /// Starts UnityProtect, or UnityProtect.exe outside the macOS editor, from
        /// SecurityTools/tools with the given arguments and a hidden window. Standard output is
        /// read in full before WaitForExit, which keeps the child from blocking on a full pipe.
        /// errorinfo receives the whole output in lower case.
        /// </summary>
        bool CallProtectTool(string arguments, out string errorinfo)
        {
            using System.Diagnostics.Process p = new System.Diagnostics.Process();
            if(Application.platform == RuntimePlatform.OSXEditor)
            {
                p.StartInfo.FileName = Paths.Combine(editorSecurityTool, "tools", "");
                p.StartInfo.FileName = Paths.Combine(p.StartInfo.FileName, "UnityProtect");
            }
            else
            {
                p.StartInfo.FileName = Paths.Combine(editorSecurityTool, "tools", "");
                p.StartInfo.FileName = Paths.Combine(p.StartInfo.FileName, "UnityProtect.exe");
            }
            p.StartInfo.Arguments = arguments;
            p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;

            p.Start();
            StreamReader sOut = p.StandardOutput;
            errorinfo = sOut.ReadToEnd().ToLower();

            p.WaitForExit();

            if(errorinfo.Contains("protect ok"))
                return true;            
            
            return false;
        }

        private void ProcessMono2x()
        {
            string errorinfo = ""; 
            string targetPath = Path.Combine(managedDlls, USER_ASSEMBLY_NAME);
            // Both paths are made absolute and wrapped in quotes so that spaces in them survive.
            string arguments = "/m -l=0 -a=\"" + Path.GetFullPath(targetPath) + "\" -o=\"" + Path.GetFullPath(tempOutputDir) + "\"";
        
            // Assembly not found.
            if(!File.Exists(targetPath))
                return;
            
            // The temp folder is emptied before the tool writes to it, so only this run's output
            // is copied over the managed DLLs.
            RebuildSecurityTemp(tempOutputDir);
            if(CallProtectTool(arguments,out errorinfo))
            {
                // Protected files overwrite the originals in Managed, and then the temp folder is
                // deleted.
                MoveSecurityTempContent(tempOutputDir, managedDlls);
                var names = GetArchitectureNames();
                foreach(string name in names)
                {
                    string toolPath = Paths.Combine(editorSecurityTool, "runtime", "");
                    // The runtime folder depends on the scripting runtime version; for example,
                    // Latest on ARM64 gives runtime/MonoBleedingEdge/arm64-v8a.
                    toolPath = Paths.Combine(toolPath, GetMonoFolderName(PlayerSettings.scriptingRuntimeVersion), "");
                    toolPath = Paths.Combine(toolPath, name);
                    // Every file in the tool folder is copied with overwrite into libs/<abi> under
                    // the staging area, and that folder is not created here.
                    string targetPathLib = Paths.Combine(stagingArea, "libs", name);
                    string[] sourceFiles = Directory.GetFiles(toolPath);
                    foreach(string file in sourceFiles)
                    {
                        File.Copy(Path.Combine(toolPath, Path.GetFileName(file)), Path.Combine(targetPathLib, Path.GetFileName(file)), true);
                    }
                }
            }
            else
            {
                throw new BuildFailedException("Security Build Failed! Error message : "+errorinfo);
            }
        
        }

        /// <summary>
        /// Unknown versions throw ArgumentOutOfRangeException, which aborts the Mono path after the
        /// protected DLLs have already been moved.
        /// </summary>
        private string GetMonoFolderName(ScriptingRuntimeVersion scriptingRuntimeVersion)
        {
            switch (scriptingRuntimeVersion)
            {
                case ScriptingRuntimeVersion.Legacy:
                    return "Mono";
                case ScriptingRuntimeVersion.Latest:
                    return "MonoBleedingEdge";
                default:
                    throw new ArgumentOutOfRangeException("scriptingRuntimeVersion", "Unknown scripting runtime version");
            }
        }

        private void ProcessIl2Cpp()
        {
            string errorinfo = "";
            string targetPath = Paths.Combine(managedDlls, "Metadata");
            targetPath = Paths.Combine(targetPath, GLOBAL_METADATA_NAME);
            string outputPath = Paths.Combine(managedDlls, "Metadata");
            // The output directory is the same Metadata folder that holds the input file.
            string arguments = "/i -m=\"" + Path.GetFullPath(targetPath) + "\" -o=\"" + Path.GetFullPath(outputPath) + "\"";
            if (CallProtectTool(arguments, out errorinfo))
            {
                // After a successful run, the original global-metadata.dat is deleted from
                // Metadata.
                File.Delete(Paths.Combine(managedDlls, "Metadata", GLOBAL_METADATA_NAME));
                var names = GetArchitectureNames();
                foreach (string name in names)
                {
                    string toolPath = Paths.Combine(editorSecurityTool, "runtime", "");
                    // IL2CPP runtime libraries come from runtime/IL2cpp/<abi>, regardless of the
                    // scripting runtime version.
                    toolPath = Paths.Combine(toolPath, "IL2cpp", "");
                    toolPath = Paths.Combine(toolPath, name);
                    string targetPathLib = Paths.Combine(stagingArea, "libs", name);
                    string[] sourceFiles = Directory.GetFiles(toolPath);
                    foreach(string file in sourceFiles)
                    {
                        File.Copy(Path.Combine(toolPath, Path.GetFileName(file)), Path.Combine(targetPathLib, Path.GetFileName(file)), true);
                    }
                }
            }
            else
            {
                // The message appends the argument string directly after the tool output, with no
                // separator.
                throw new BuildFailedException("Security Build Failed! Error message:" + errorinfo+ arguments);
            }
        }

        void RebuildSecurityTemp(string tempPath)
        {
            if(Directory.Exists(tempPath))
    	    {
    	        Directory.Delete(tempPath, true);
    	    }
    	    Directory.CreateDirectory(tempPath);
        }

        /// <summary>
        /// Copies only top-level files, overwriting existing ones, and then deletes tempPath along
        /// with anything left in it, including subfolders.
        /// </summary>
        void MoveSecurityTempContent(string tempPath, string targetPath)
        {
            string[] tempContent = Directory.GetFiles(tempPath);
            foreach(string file in tempContent)
            {
                File.Copy(Path.Combine(tempPath, Path.GetFileName(file)), Path.Combine(targetPath, Path.GetFileName(file)), true);
            }
            Directory.Delete(tempPath, true);
        }

        /// <summary>
        /// Maps flag bits to ABI folder names in a fixed order, e.g. ARMv7|ARM64 gives armeabi-v7a
        /// then arm64-v8a; other flags are ignored.
        /// </summary>
        string[] GetArchitectureNames()
        {
            List<string> result = new List<string>();
            if((targetArchitectures & AndroidArchitecture.ARMv7) != AndroidArchitecture.None)
                result.Add("armeabi-v7a");
            if((targetArchitectures & AndroidArchitecture.ARM64) != AndroidArchitecture.None)
                result.Add("arm64-v8a");
            return result.ToArray();
        }
    }
}
