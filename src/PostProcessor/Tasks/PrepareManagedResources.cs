/*
 * Moves the built player data from the staging data path into assets/bin/Data of the staging area.
 * Release builds then lose their .mdb files from the Managed folder. Finally the assemblies there
 * are scanned with AssemblyReferenceChecker, and the checker is stored in the context under
 * "AssemblyReferenceChecker" for later tasks. The Managed folder at assets/bin/Data/Managed is the
 * same path that PatchPackage later reads.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.Utils;
using UnityEditor.Build;
using UnityEditor.Android;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class PrepareManagedResources : IPostProcessorTask
    {
        public string Name { get { return "Preparing Managed resources"; } }
        public event ProgressHandler OnProgress;

        public void Execute(PostProcessorContext context)
        {
            OnProgress?.Invoke(this, "Copying managed resources");
            string stagingArea = context.Get<string>(Constants.StagingArea);
            string stagingAreaData = context.Get<string>("StagingAreaData");

            string apkDataPath = Paths.Combine(stagingArea, "assets", "bin");

            // The bin folder must exist before the data folder is moved into it as Data.
            Directory.CreateDirectory(apkDataPath);

            // Move data from Apk\Data\Data to \Apk\Data\bin\Data
            FileUtil.MoveFileOrDirectory(stagingAreaData, Path.Combine(apkDataPath, "Data"));

            var managed = Paths.Combine(apkDataPath, "Data", "Managed");

            bool development = context.Get<bool>(Constants.DevelopmentPlayer);
            // Development builds keep .mdb debug symbol files, and all other builds have them
            // removed before the reference scan.
            if (!development)
                CleanupMdbFiles(managed);

            var checker = new AssemblyReferenceChecker();

            bool findSymbols      = true;
            bool findDependencies = true;

            checker.CollectReferences(managed, findSymbols, 0 /* progress updates off */, findDependencies);

            // Stored so that later tasks can read the scan result from the shared context without
            // scanning again.
            context.Set<AssemblyReferenceChecker>("AssemblyReferenceChecker", checker);
        }

        private void CleanupMdbFiles(string path)
        {
            string[] mdbFiles = AndroidFileLocator.Find(Path.Combine(path, "*.mdb"));

            foreach (var file in mdbFiles)
            {
                FileUtil.DeleteFileOrDirectory(file);
            }
        }
    }
}
