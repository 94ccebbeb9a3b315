/*
 * Builds Play Asset Delivery pack folders under the staging area's PlayAssetPacks directory during
 * the Android post-process. Execute reads flags from the context. When asset packs are enabled, it
 * can split the staged core data and streaming assets into built-in packs, and it then copies each
 * non-empty custom asset pack folder. It reports both results to analytics at the end.
 * AssetPacksDistribution uses the two folder sizes to decide whether each built-in pack is absent,
 * install-time or fast-follow, and whether both share one pack. AddToPack and
 * CreateBuildGradleFile both build paths from m_StagingArea, so Execute must set it before either
 * runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEditor;
using UnityEditor.Utils;
using UnityEditor.Android.PostProcessor;
using UnityEditor.Android.PostProcessor.Tasks;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class PreparePlayAssetPacks : IPostProcessorTask
    {
        /// <summary>
        /// Staging directory read from the context in Execute; it is set only once Execute has
        /// passed the ProcessAssetPacks check, and every pack path is built under it.
        /// </summary>
        string m_StagingArea;

        public string Name
        {
            get { return "Preparing Asset Packs for Play Asset Delivery"; }
        }
        public event ProgressHandler OnProgress = null;

        public void Execute(PostProcessorContext context)
        {
            if (OnProgress != null)
                OnProgress(this, "Creating Asset Packs for Play Asset Delivery");

            bool processAssetPacks = context.Get<bool>("ProcessAssetPacks");
            // When packs are disabled, analytics still receives a report with no core packs and
            // zero custom packs before the method returns.
            if(!processAssetPacks)
            {
                AndroidEditorAnalytics.SendAssetPacksBuildEvent(false, 0);
                return;
            }

            m_StagingArea = context.Get<string>(Constants.StagingArea);

            bool createCoreAssetPacks = context.Get<bool>("CreateCoreAssetPacks");
            if(createCoreAssetPacks)
            {
                CreateUnityCoreAssetPacks();
            }

            // Custom packs are processed whether or not core packs were created, and the count
            // returned here is what analytics receives.
            int customPacksCount = ProcessCustomAssetPacks();

            AndroidEditorAnalytics.SendAssetPacksBuildEvent(createCoreAssetPacks, customPacksCount);
        }

        int ProcessCustomAssetPacks()
        {
            int customPacksCount = 0;
            var allAssetPacks = UnityEditor.AndroidAssetPackImporter.GetAllImporters();
            foreach(var assetPack in allAssetPacks)
            {
                string assetPackPath = assetPack.assetPath;
                // Importer paths that are not existing directories are skipped.
                if(!Directory.Exists(assetPackPath))
                    continue;

                // A folder counts as having assets only if some top-level entry has an extension
                // outside this list. For example, a folder holding only build.gradle and a .meta
                // file is skipped, while a subfolder with no dot in its name counts because its
                // extension is empty.
                string[] ignoredExtensions = new[] { ".gradle", ".meta", ".DS_Store" };

                bool hasAssets = Directory
                    .GetFileSystemEntries(assetPackPath)
                    .Where(f => !ignoredExtensions.Contains(Path.GetExtension(f)))
                    .Any();

                if(!hasAssets)
                    continue;

                // The pack name is the folder name without its extension, e.g. Assets/Levels.pack
                // gives Levels.
                var packName = Path.GetFileNameWithoutExtension(assetPackPath);

                // Custom packs are copied, so the project folder keeps its files.
                AddToPack(packName, assetPackPath, copyAssets: true);

                // A build.gradle with on-demand delivery is generated only when the source folder
                // has none; otherwise AddToPack has already copied the folder's own file to the
                // pack root.
                if (!File.Exists(Path.Combine(assetPackPath, "build.gradle")))
                    CreateBuildGradleFile(packName, "on-demand");
                customPacksCount ++;
            }
            return customPacksCount;
        }



        void CreateUnityCoreAssetPacks()
        {
            // Files in these two staging folders are moved, not copied, so after this method their
            // contents live in the pack folders.
            string coreAssetsDir = Path.Combine(m_StagingArea, "coreassetpack");
            string streamingAssetsDir = Path.Combine(m_StagingArea, "rawassetpack");
            var distribution = new AssetPacksDistribution();
            distribution.Calculate(coreAssetsDir, streamingAssetsDir);

            // Both folders are missing or empty, so no built-in pack is produced.
            if(distribution.NothingToPack())
                return;

            if(distribution.PackCoreAssets())
            {
                string dataPackName = UnityEngine.Android.AndroidAssetPacks.dataPackName;
                AddToPack(dataPackName, coreAssetsDir, copyAssets: false);

                // When both are install-time, streaming assets are merged into the same
                // src/main/assets folder of the data pack instead of getting their own pack.
                if(distribution.PackTogether())
                {
                    AddToPack(dataPackName, streamingAssetsDir, copyAssets: false);
                }

                // Written after the moves, so it replaces any build.gradle that AddToPack moved
                // into the pack root.
                CreateBuildGradleFile(dataPackName, distribution.CoreAssetsDeliveryType());
            }

            // The !PackTogether check keeps streaming assets from being packed a second time after
            // they were merged into the data pack.
            if(distribution.PackStreamingAssets() && !distribution.PackTogether())
            {
                string streamingAssetsPackName = UnityEngine.Android.AndroidAssetPacks.streamingAssetsPackName;
                AddToPack(streamingAssetsPackName, streamingAssetsDir, copyAssets: false);

                CreateBuildGradleFile(streamingAssetsPackName, distribution.StreamingAssetsDeliveryType());
            }
        }

        /// <summary>
        /// Fills PlayAssetPacks/&lt;packName&gt;/src/main/assets from sourcePath and places the
        /// source's top-level build.gradle at the pack root beside src. copyAssets chooses between
        /// copying, which keeps the source, and moving, which empties it.
        /// </summary>
        void AddToPack(string packName, string sourcePath, bool copyAssets = true)
        {
            string packDir = Paths.Combine(m_StagingArea, "PlayAssetPacks", packName);
            string targetDir = Paths.Combine(packDir, "src", "main", "assets");
            string sourceBuildGradle = Path.Combine(sourcePath, "build.gradle");

            if (copyAssets)
            {
                // Besides hidden entries, the filter drops .meta, build.gradle and .DS_Store; the
                // source's build.gradle is handled separately just below.
                const string copyIgnoredRegex = ".*/\\.+|\\.meta$|build\\.gradle$|\\.DS_Store$"; // Ignore hidden ".dot" files
                FileUtil.CopyDirectoryRecursiveFiltered(sourcePath, targetDir, true, copyIgnoredRegex);
                if(File.Exists(sourceBuildGradle))
                {
                    File.Copy(sourceBuildGradle, Path.Combine(packDir, "build.gradle"));
                }
            }
            else
            {
                MoveDirectory(sourcePath, targetDir);
                if(File.Exists(sourceBuildGradle))
                {
                    File.Move(sourceBuildGradle, Path.Combine(packDir, "build.gradle"));
                }
            }
        }

        /// <summary>
        /// Recursively moves files from source into target and creates target folders as it goes.
        /// build.gradle files stay behind at every depth, and emptied source directories are not
        /// deleted.
        /// </summary>
        private void MoveDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var entry in Directory.GetFileSystemEntries(source))
            {
                var entryName = Path.GetFileName(entry);
                if (File.Exists (entry))
                {
                    if (entryName != "build.gradle") {
                        File.Move (entry, Path.Combine (target, entryName));
                    }
                }
                else if (Directory.Exists (entry))
                {
                    MoveDirectory(entry, Path.Combine(target, entryName));
                }
            }
        }

        /// <summary>
        /// Writes a minimal asset-pack Gradle script, e.g. "Levels" with "on-demand" yields
        /// packName = "Levels" inside assetPack and deliveryType = "on-demand" inside
        /// dynamicDelivery. The pack directory is expected to exist from the preceding AddToPack
        /// call.
        /// </summary>
        void CreateBuildGradleFile(string packName, string deliveryType)
        {
            string buildGradlePath = Paths.Combine(m_StagingArea, "PlayAssetPacks", packName, "build.gradle");
            StringBuilder buildGradle = new System.Text.StringBuilder();
            buildGradle.AppendLine("apply plugin: 'com.android.asset-pack'");
            buildGradle.AppendLine("");
            buildGradle.AppendLine("assetPack {");
            buildGradle.AppendLine("\tpackName = \"" + packName + "\"");
            buildGradle.AppendLine("\tdynamicDelivery {");
            buildGradle.AppendLine("\t\tdeliveryType = \"" + deliveryType + "\"");
            buildGradle.AppendLine("\t}\n}");
            File.WriteAllText(buildGradlePath, buildGradle.ToString());
        }

        /// <summary>
        /// Classifies the core data and streaming assets folders by size. Calculate must run before
        /// the query methods, which only read the two stored types. The directory, size and warning
        /// helpers are virtual so a subclass can replace them.
        /// </summary>
        internal class AssetPacksDistribution
        {
            private enum AssetPackType
            {
                /// <summary>
                /// None marks a folder that is absent or empty and gets no pack.
                /// </summary>
                None = -1,
                InstallTime = 0,
                FastFollow = 1
            }
            protected const string k_InstallTimeDelivery = "install-time";
            protected const string k_FastFollowDelivery = "fast-follow";
            private const long k_Megabyte = 1024 * 1024;
            /// <summary>
            /// Limits are in bytes: 1024 MB for an install-time pack and 512 MB for a fast-follow
            /// pack.
            /// </summary>
            private const long k_InstallTimeMaxPackSize = 1024 * k_Megabyte; 
            private const long k_FastFollowMaxPackSize = 512 * k_Megabyte; 

            private AssetPackType m_CoreAssets;
            private AssetPackType m_StreamingAssets;

            public bool NothingToPack()
            {
                return m_CoreAssets == AssetPackType.None && m_StreamingAssets == AssetPackType.None;
            }

            public bool PackCoreAssets()
            {
                return !(m_CoreAssets == AssetPackType.None);
            }

            public bool PackStreamingAssets()
            {
                return !(m_StreamingAssets == AssetPackType.None);
            }

            public bool PackTogether()
            {
                return m_CoreAssets == AssetPackType.InstallTime && m_StreamingAssets == AssetPackType.InstallTime;
            }

            /// <summary>
            /// Anything that is not FastFollow, including None, reports install-time, so callers
            /// check that the pack exists before asking.
            /// </summary>
            public string CoreAssetsDeliveryType()
            {
                return m_CoreAssets == AssetPackType.FastFollow ? k_FastFollowDelivery : k_InstallTimeDelivery;
            }

            public string StreamingAssetsDeliveryType()
            {
                return m_StreamingAssets == AssetPackType.FastFollow ? k_FastFollowDelivery : k_InstallTimeDelivery;
            }

            /// <summary>
            /// Resets both types, measures both folders with missing ones counting as 0, and
            /// assigns types based on the total.
            /// </summary>
            public void Calculate(string coreAssetsDir, string streamingAssetsDir)
            {
                m_CoreAssets = AssetPackType.None;
                m_StreamingAssets = AssetPackType.None;

                ulong coreAssetsSize = 0;
                if (DirectoryExists(coreAssetsDir))
                {
                    coreAssetsSize = GetDirectorySize(coreAssetsDir);
                }

                ulong streamingAssetsSize = 0;
                if (DirectoryExists(streamingAssetsDir))
                {
                    streamingAssetsSize = GetDirectorySize(streamingAssetsDir);
                }


                ulong totalSize = coreAssetsSize + streamingAssetsSize;
                // Nothing to pack, so both types stay None.
                if (totalSize == 0)
                    return;

                bool sizeOver = false;
                // Under the install-time limit, every non-empty folder is install-time, which
                // makes PackTogether true when both have data. For example, 300 MB of core plus
                // 200 MB of streaming totals 500 MB, and both become install-time.
                if (totalSize < k_InstallTimeMaxPackSize)
                {
                    if(coreAssetsSize != 0) {
                        m_CoreAssets = AssetPackType.InstallTime;
                    }
                    if(streamingAssetsSize != 0) {
                        m_StreamingAssets = AssetPackType.InstallTime;
                    }
                }
                else
                {
                    // Over the limit, the larger folder stays install-time and the smaller becomes
                    // fast-follow, with ties favouring core. For example, 900 MB of core and 300
                    // MB of streaming give core install-time and streaming fast-follow.
                    if (coreAssetsSize >= streamingAssetsSize)
                    {
                        m_CoreAssets = AssetPackType.InstallTime;
                        if(streamingAssetsSize != 0)
                        {
                            m_StreamingAssets = AssetPackType.FastFollow;
                        }

                        // Each folder is checked against its own pack type's limit. In the
                        // example, 900 MB is below 1024 and 300 MB is below 512, so no warning is
                        // issued.
                        sizeOver = coreAssetsSize >= k_InstallTimeMaxPackSize || streamingAssetsSize >= k_FastFollowMaxPackSize;
                    }
                    else
                    {
                        // Streaming is strictly larger here, so it is non-zero; core becomes
                        // fast-follow only if it has data.
                        if(coreAssetsSize != 0)
                        {
                            m_CoreAssets = AssetPackType.FastFollow;
                        }
                        m_StreamingAssets = AssetPackType.InstallTime;

                        sizeOver = coreAssetsSize >= k_FastFollowMaxPackSize || streamingAssetsSize >= k_InstallTimeMaxPackSize;
                    }

                    if(!sizeOver)
                        return;

                    // Empty folders are left out of the message, and " and " is inserted only when
                    // both parts are present. Sizes are whole megabytes, rounded down by integer
                    // division.
                    string coreAssetsMessage = coreAssetsSize == 0 ? "" : string.Format("{0}MB of core data assets into the '{1}' delivery type asset pack", coreAssetsSize / k_Megabyte, CoreAssetsDeliveryType());
                    string streamingAssetsMessage = streamingAssetsSize == 0 ? "" : string.Format("{0}MB of streaming assets into the '{1}' delivery type asset pack", streamingAssetsSize / k_Megabyte, StreamingAssetsDeliveryType());
                    string andOrNothing = (coreAssetsSize > 0 && streamingAssetsSize > 0) ? " and " : "";

                    string message = string.Format("The size of core Unity asset packs went over the maximum asset pack size allowed by the Google Play Store. " +
                        "Most likely the app upload to the Play Store will fail. You should try to reduce the size of your assets or move some of them into the custom asset pack. " +
                        "Unity is packing {0}{1}{2}. " +
                        "Play Store has a {3}MB size limit for install-time asset pack and {4}MB size limit for fast-follow asset pack. " +
                        "See https://developer.android.com/guide/playcore/asset-delivery#download-size-limits for more details.",
                        coreAssetsMessage, andOrNothing, streamingAssetsMessage,
                        k_InstallTimeMaxPackSize/k_Megabyte, k_FastFollowMaxPackSize/k_Megabyte);

                    // Only logs a warning; the oversized packs are still produced.
                    WarnAboutSizeLimits(message);
                }
            }

            /// <summary>
            /// This hook and the two below wrap the filesystem and logging calls that Calculate
            /// depends on.
            /// </summary>
            protected virtual bool DirectoryExists(string path)
            {
                return Directory.Exists(path);
            }

            protected virtual ulong GetDirectorySize(string path)
            {
                return (ulong)FileUtil.GetDirectorySize(path);
            }

            protected virtual void WarnAboutSizeLimits(string message)
            {
                UnityEngine.Debug.LogWarning(message);
            }
        }
    }
}
