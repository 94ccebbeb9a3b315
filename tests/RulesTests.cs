/*
 * Calls two build rules directly: GradleTemplateUpdater's check and rewrite of an application
 * template into a library template, and PreparePlayAssetPacks.AssetPacksDistribution's choice of
 * delivery types from the core and streaming asset sizes. The Distribution subclass replaces the
 * directory and warning hooks with an in-memory size table and a warning list, so sizes can be
 * given in megabytes without touching any files.
 */
using System.Collections.Generic;
using UnityEditor.Android;
using UnityEditor.Android.PostProcessor.Tasks;
using Xunit;

namespace AndroidExtensions.Tests
{
    public class RulesTests : EditorTestBase
    {
        /// <summary>
        /// Verbatim string, so its line endings follow the source file; the comparison below
        /// normalizes both sides to \n.
        /// </summary>
        const string AppTemplate = @"apply plugin: 'com.android.application'

android {
    defaultConfig {
        applicationId '**APPLICATIONID**'
        versionCode **VERSIONCODE**
    }
    **SPLITS**
    bundle {
        language {
            enableSplit = false
        }
    }
**SPLITS_VERSION_CODE**
}
";

        /// <summary>
        /// The expected rewrite of AppTemplate: the application plugin, applicationId, **SPLITS**,
        /// the bundle block and **SPLITS_VERSION_CODE** are removed, leaving blank and
        /// whitespace-only lines, and an unindented consumerProguardFiles line is inserted.
        /// </summary>
        const string LibraryTemplate = @"apply plugin: 'com.android.library'

android {
    defaultConfig {
consumerProguardFiles 'proguard-unity.txt'**USER_PROGUARD**
        
        versionCode **VERSIONCODE**
    }
    
    

}
";

        [Fact]
        public void GradleTemplateIsTurnedIntoALibraryTemplate()
        {
            Assert.True(GradleTemplateUpdater.UpdateToLibraryNeeded(AppTemplate));
            // A double-quoted plugin name is detected as well as a single-quoted one.
            Assert.True(GradleTemplateUpdater.UpdateToLibraryNeeded("apply plugin: \"com.android.application\""));
            Assert.False(GradleTemplateUpdater.UpdateToLibraryNeeded(LibraryTemplate));

            Assert.Equal(LibraryTemplate.ReplaceLineEndings("\n"),
                GradleTemplateUpdater.UpdateGradleTemplateToLibrary(AppTemplate.ReplaceLineEndings("\n")));
        }

        class Distribution : PreparePlayAssetPacks.AssetPacksDistribution
        {
            public readonly Dictionary<string, ulong> Sizes = new Dictionary<string, ulong>();
            public readonly List<string> Warnings = new List<string>();
            protected override bool DirectoryExists(string path) => Sizes.ContainsKey(path);
            protected override ulong GetDirectorySize(string path) => Sizes[path];
            protected override void WarnAboutSizeLimits(string message) => Warnings.Add(message);

            public Distribution Calculate(ulong coreMB, ulong streamingMB)
            {
                Sizes.Clear();
                Warnings.Clear();
                // A zero size leaves the key out, so DirectoryExists reports that side as missing
                // rather than empty; for example, 300 becomes 300*1024*1024 = 314572800 bytes.
                if (coreMB > 0) Sizes["core"] = coreMB * 1024 * 1024;
                if (streamingMB > 0) Sizes["streaming"] = streamingMB * 1024 * 1024;
                // Passes keys rather than real paths; the overridden hooks look them up in Sizes.
                Calculate("core", "streaming");
                return this;
            }
        }

        [Fact]
        public void AssetPacksAreDistributedByTheirSizes()
        {
            var d = new Distribution().Calculate(0, 0);
            Assert.True(d.NothingToPack());

            // 300MB plus 600MB can be packed together, and both parts are install-time.
            d.Calculate(300, 600);
            Assert.True(d.PackTogether());
            Assert.Equal("install-time", d.CoreAssetsDeliveryType());
            Assert.Equal("install-time", d.StreamingAssetsDeliveryType());
            Assert.Empty(d.Warnings);

            // 900MB plus 300MB is too large to pack together, so the smaller streaming part moves
            // to fast-follow.
            d.Calculate(900, 300);
            Assert.False(d.PackTogether());
            Assert.Equal("install-time", d.CoreAssetsDeliveryType());
            Assert.Equal("fast-follow", d.StreamingAssetsDeliveryType());
            Assert.Empty(d.Warnings);

            d.Calculate(1100, 600);
            Assert.Equal("install-time", d.CoreAssetsDeliveryType());
            Assert.Equal("fast-follow", d.StreamingAssetsDeliveryType());
            var warning = Assert.Single(d.Warnings);
            Assert.Contains("1100MB of core data assets into the 'install-time' delivery type asset pack and 600MB of streaming assets into the 'fast-follow'", warning);

            // Exactly the install-time limit already warns; an empty side is not packed.
            d.Calculate(1024, 0);
            Assert.True(d.PackCoreAssets());
            Assert.False(d.PackStreamingAssets());
            Assert.Single(d.Warnings);

            // When the streaming part is the larger one the roles swap, and core becomes
            // fast-follow.
            d.Calculate(300, 900);
            Assert.Equal("fast-follow", d.CoreAssetsDeliveryType());
            Assert.Equal("install-time", d.StreamingAssetsDeliveryType());
            Assert.Empty(d.Warnings);
            d.Calculate(600, 1000);
            Assert.Single(d.Warnings);
        }
    }
}
