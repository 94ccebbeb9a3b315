/*
 * Packs the staging folders "obbassets" and "rawobb" into one main.obb zip archive with 7-Zip,
 * only when the context flag "UseObb" is true. Execute stores the staging path in a field that
 * BuildObb then reads, so BuildObb relies on Execute running first. Compressed assets are added
 * first with Deflate, then raw assets are added to the same archive with no compression. Each
 * folder is first moved to obbtemp/assets, so the archive's entries sit under "assets/". The
 * finished file is checked for being present and non-empty, and a warning is logged once it
 * reaches 2 GiB.
 */
using System.IO;
using UnityEditor;
using UnityEditor.Utils;
using UnityEditor.Build;
using UnityEditor.Android;
using UnityEngine;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class OBBExpansion : IPostProcessorTask
    {
        /// <summary>
        /// Set on each Execute call and read by BuildObb; it has no other source.
        /// </summary>
        private string _stagingArea;

        public string Name { get { return "Creating APK expansion package (OBB)"; } }
        public event ProgressHandler OnProgress;

        public void Execute(PostProcessorContext context)
        {
            _stagingArea = context.Get<string>(Constants.StagingArea);

            if (context.Get<bool>("UseObb"))
            {
                OnProgress?.Invoke(this, "Creating APK expansion package (OBB)");
                BuildObb();
            }
        }

        private void BuildObb()
        {
            bool hasObbAssets = System.IO.Directory.Exists(System.IO.Path.Combine(_stagingArea, "obbassets"));
            bool hasRawObb = System.IO.Directory.Exists(System.IO.Path.Combine(_stagingArea, "rawobb"));
            // With neither folder present no OBB is produced, and the size and existence checks
            // below are skipped.
            if (!(hasObbAssets || hasRawObb)) return;

            string obbName = Path.Combine(_stagingArea, "main.obb");

            //Path to the assets, wildcard is used to add the contents of the folder, 
            //and not the folde itself
            string assetsPath = UnityEditor.Utils.Paths.Combine(".", _stagingArea, "obbtemp", "*");

            string args;
            string output = string.Empty;

            if (hasObbAssets)
            {
                Directory.CreateDirectory(Path.Combine(_stagingArea, "obbtemp"));

                // The "*" in assetsPath adds the contents of obbtemp, so moving the folder to
                // obbtemp/assets makes every entry start with "assets/".
                Directory.Move(Path.Combine(_stagingArea, "obbassets"), UnityEditor.Utils.Paths.Combine(_stagingArea, "obbtemp", "assets"));

                //Deflate compression (-mm=Deflate)
                //Delete files after being add to OBB
                //Added directory recursively (-r)
                //Store in zip format (-tzip)
                args = string.Format("a -r -tzip -sdel -mm=Deflate {0} {1}",
                        obbName, assetsPath);

                output = Command.Run(Utils.SevenZipPath, args, null,
                    "Failed to add compressed assets to the OBB.");
            }

            //Uncompressed assets
            //No compression in m (m=x0, "x" is a compression level - 0)
            if (hasRawObb)
            {
                Directory.CreateDirectory(Path.Combine(_stagingArea, "obbtemp"));
                Directory.Move(Path.Combine(_stagingArea, "rawobb"),
                        UnityEditor.Utils.Paths.Combine(_stagingArea, "obbtemp", "assets"));

                // The archive name matches the Deflate step, so when both folders exist the 7-Zip
                // "a" command adds these stored (-mx0) files to the same main.obb.
                args = string.Format("a -r -tzip -sdel -mx0 {0} {1}", obbName, assetsPath);
                // Output is overwritten here, so when both steps run only this second run's output
                // is logged on failure.
                output = Command.Run(Utils.SevenZipPath, args, null,
                    "Failed to add uncompressed assets to the OBB.");
            }

            var obbFile = new FileInfo(obbName);
            // An OBB that is missing or zero bytes long aborts the build and logs the last 7-Zip
            // output.
            if (!File.Exists(obbName) || obbFile.Length == 0)
            {
                Debug.LogError(output);
                CancelPostProcess.AbortBuildPointToConsole("OBB Builder Failed!", "Failed to build OBB package.");
            }

            // 2147483648 is 2^31 bytes (2 GiB); reaching it only warns and does not stop the
            // build.
            if (obbFile.Length >= 2147483648)
            {
                Debug.LogWarning("The produced OBB file is too large for Google Play (max 2GB). Consider using self-hosted Asset Bundles for some of the Assets if you plan on publishing your app to Google Play.");
            }
        }
    }
}
