/*
 * Runs whole Android player builds through the build postprocessor that ModuleManager returns for
 * Android, then checks the files, logs, dialogs, progress bar texts, crash uploads and device
 * contents the build leaves behind. Each test sets editor settings or prepares devices and files
 * first, because Build reads that state when it runs. Build writes the named files into the
 * staging area of the temporary project and fills a class registry with Transform. It then calls
 * PrepareForBuild and PostProcess and hands back the build properties. Temporary folders, devices,
 * Zip and Run come from EditorTestBase.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEditor;
using UnityEditor.Android;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using UnityEditor.Compilation;
using UnityEditor.CrashReporting;
using UnityEditor.Modules;
using Xunit;

namespace AndroidExtensions.Tests
{
    /// <summary>Full builds through the Android module's postprocessor, as the editor runs them.</summary>
    public class BuildTests : EditorTestBase
    {
        string Staging => Path.Combine(TempDir, "project", "Temp", "StagingArea");
        /// <summary>
        /// Each read creates the out folder if needed, so an install path can be built from it
        /// before the build writes there.
        /// </summary>
        string Out => Directory.CreateDirectory(Path.Combine(TempDir, "out")).FullName;

        /// <summary>Writes the staged files (paths relative to the staging area) and runs the build.</summary>
        BuildProperties Build(string installPath, BuildOptions options, params string[] files)
        {
            // UnityEngine.dll is added to every list, so even a build given no files, as in the
            // Visual Studio and JDK tests, has a managed folder to stage.
            foreach (var file in files.Append("Data/Managed/UnityEngine.dll"))
            {
                var path = Path.Combine(Staging, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Staged .cpp files get an empty RegisterAllStrippedInternalCalls definition.
                // Every other file holds "content of " plus its relative path, which the patch
                // test compares later, for example "content of Data/Managed/Assembly-CSharp.dll".
                File.WriteAllText(path, file.EndsWith(".cpp") ? "void RegisterAllStrippedInternalCalls() {}\n" : "content of " + file);
            }
            var registry = new RuntimeClassRegistry();
            registry.AddClass("Transform");
            // PrepareForBuild runs before PostProcess, in the order the editor calls them, with
            // the same options.
            var postprocessor = ModuleManager.GetBuildPostProcessor(BuildTargetGroup.Android, BuildTarget.Android);
            postprocessor.PrepareForBuild(options, BuildTarget.Android);
            // A failing build throws out of here, as the JDK and patch tests expect, so properties
            // are only returned for a finished build.
            postprocessor.PostProcess(new BuildPostProcessArgs
            {
                target = BuildTarget.Android, stagingArea = Staging, stagingAreaData = Path.Combine(Staging, "Data"),
                installPath = installPath, options = options, usedClassRegistry = registry, report = new BuildReport()
            }, out var properties);
            return properties;
        }

        /// <summary>
        /// Any captured message containing the text counts, so callers may pass just part of a
        /// longer message.
        /// </summary>
        bool Logged(string text) => UnityEngine.Debug.Messages.Any(m => m.text.Contains(text));

        [Fact]
        public void MonoApkBuildStripsLinksProtectsPacksAndUploads()
        {
            // Each setting switches on one stage checked below: engine stripping, the OBB, the
            // security build, the API level read back from the requirements, the instant game
            // activity, the Proguard mapping copy and the crash symbol upload.
            PlayerSettings.stripEngineCode = true;
            PlayerSettings.Android.useAPKExpansionFiles = true;
            PlayerSettings.Android.securityBuild = true;
            PlayerSettings.Android.minSdkVersion = AndroidSdkVersions.AndroidApiLevel25;
            EditorUserBuildSettings.instantGame = true;
            EditorUserBuildSettings.androidReleaseMinification = AndroidMinification.Proguard;
            CrashReportingSettings.enabled = true;
            // Gradle's release mapping path under the working folder, from which the build copies
            // the file beside the APK.
            var mapping = Path.Combine("Temp", "gradleOut", "launcher", "build", "outputs", "mapping", "release", "mapping.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(mapping));
            File.WriteAllText(mapping, "a -> b");
            var apk = Path.Combine(Out, "Game.apk");
            // Only the size header of a banner PNG: the imprinted banner is written as a whole PNG.
            PlayerSettings.Android.androidTVCompatibility = true;
            // With Android TV compatibility on, the asserts expect this banner to be replaced by a
            // loadable 320 by 180 PNG.
            var banner = Path.Combine(Staging, "res", "drawable-xhdpi", "app_banner.png");
            Directory.CreateDirectory(Path.GetDirectoryName(banner));
            File.WriteAllBytes(banner, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 1, 64, 0, 0, 0, 180 });

            var properties = (AndroidBuildProperties)Build(apk, BuildOptions.None,
                "Data/Managed/Assembly-CSharp.dll", "Data/Managed/Assembly-CSharp.dll.mdb", "libs/arm64-v8a/libmono.so",
                "Il2Cpp/Managed/UnityICallRegistration.cpp", "obbassets/bin/Data/level0");

            // The staged Data content ends up under assets/bin/Data, and with BuildOptions.None
            // the .mdb file is not kept.
            var managed = Path.Combine(Staging, "assets", "bin", "Data", "Managed");
            Assert.True(File.Exists(Path.Combine(managed, "UnityEngine.dll")));
            Assert.False(File.Exists(Path.Combine(managed, "Assembly-CSharp.dll.mdb")));
            // The stubbed AssemblyStripper writes this line, so it shows the Mono build went
            // through the ARM64 linker provider.
            Assert.True(Logged("linker --platform=Android --architecture=ARM64"));
            // Engine code stripping: a linked, stripped ELF library and its split symbols.
            var libunity = File.ReadAllBytes(Path.Combine(Staging, "libs", "arm64-v8a", "libunity.so"));
            Assert.Equal("\u007fELF", System.Text.Encoding.ASCII.GetString(libunity, 0, 4));
            Assert.True(File.Exists(Path.Combine(Staging, "symbols", "arm64-v8a", "libunity.sym.so")));
            // Content staged under obbassets is packed into main.obb with the obbassets prefix
            // replaced by assets.
            using (var obb = ZipFile.OpenRead(Path.Combine(Staging, "main.obb")))
                Assert.Contains(obb.Entries, e => e.FullName == "assets/bin/Data/level0");
            // The copy is named after the APK: Game.apk gives Game_mapping.txt.
            Assert.Equal("a -> b", File.ReadAllText(Path.Combine(Out, "Game_mapping.txt")));
            Assert.Contains("extends com.unity3d.player.UnityPlayerActivity",
                File.ReadAllText(Path.Combine(Staging, "java", "com", "unity", "instantgame", "UnityPlayerActivity.java")));
            // Security build: the user assembly is protected and the protect runtime shipped.
            Assert.StartsWith("UPR1", File.ReadAllText(Path.Combine(managed, "Assembly-CSharp.dll")));
            Assert.True(File.Exists(Path.Combine(Staging, "libs", "arm64-v8a", "libprotectruntime.so")));
            // LoadImage replaces the starting 2 by 2 size with that of the decoded image, so the
            // check reads the banner's real size.
            var bannerTexture = new UnityEngine.Texture2D(2, 2);
            Assert.True(bannerTexture.LoadImage(File.ReadAllBytes(banner)));
            Assert.Equal((320, 180), (bannerTexture.width, bannerTexture.height));
            // Latin1 maps each byte to one character, so the file's end can be compared as text
            // with the IEND chunk that closes a complete PNG.
            Assert.EndsWith("IEND\u00aeB`\u0082", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(banner)));
            var upload = Assert.Single(CrashReporting.Uploads);
            Assert.Contains(upload.files, f => f.EndsWith("symbols/arm64-v8a/libunity.sym.so"));
            Assert.Contains("Building Player: Build native Unity binary: Linking native Unity binary for ARM64...", EditorUtility.ProgressBarTexts);
            Assert.Contains(EditorUtility.ProgressBarTexts, t => t.StartsWith("Building Player: Detect Java Development Kit (JDK)"));
            // Every progress bar shown during the build must be cleared by its end.
            Assert.False(EditorUtility.progressBarVisible);
            // What running the build on a device needs.
            Assert.Equal(apk, properties.InstallPath);
            Assert.Equal("com.company.product", properties.PackageName);
            Assert.False(properties.BuildAppBundle);
            // The requirements carry the API level set above, OpenGL ES 3.0 packed as major << 16
            // (196608) and ARM64 alone.
            var requirements = (AndroidDeploymentTargetRequirements)properties.GetTargetRequirements();
            Assert.Equal(25, requirements.minSdkVersion);
            Assert.Equal(3 << 16, requirements.glesMinVersion);
            Assert.Equal(AndroidArchitecture.ARM64, requirements.targetArchitectures);
        }

        [Fact]
        public void Il2CppAppBundleBuildPacksAssetsChecksSizeAndProtectsMetadata()
        {
            PlayerSettings.SetScriptingBackend(BuildTargetGroup.Android, ScriptingImplementation.IL2CPP);
            EditorUserBuildSettings.buildAppBundle = true;
            PlayerSettings.Android.useAPKExpansionFiles = true;
            PlayerSettings.Android.securityBuild = true;
            // With a size threshold of zero the built bundle exceeds it, so the size warning
            // dialog below is expected.
            PlayerSettings.Android.appBundleSizeToValidate = 0;
            var aab = Path.Combine(Out, "Game.aab");
            // Zip takes pairs of entry name and content; here the bundle at the install path gets
            // a base manifest naming the package.
            Zip(aab, "base/manifest/AndroidManifest.xml", "<manifest package=\"com.company.product\"/>");

            Build(aab, BuildOptions.None, "Data/Managed/Metadata/global-metadata.dat", "libs/arm64-v8a/libil2cpp.so",
                "coreassetpack/bin/Data/data.bundle");

            // Files staged under coreassetpack land in a Gradle asset pack, DataAssetPack, under
            // src/main/assets, with install-time delivery.
            var pack = Path.Combine(Staging, "PlayAssetPacks", "DataAssetPack");
            Assert.True(File.Exists(Path.Combine(pack, "src", "main", "assets", "bin", "Data", "data.bundle")));
            Assert.Contains("deliveryType = \"install-time\"", File.ReadAllText(Path.Combine(pack, "build.gradle")));
            var sizeDialog = Assert.Single(EditorUtility.ShownDialogs, d => d.title == "App Bundle size warning");
            Assert.Equal("Compute sizes", sizeDialog.ok);
            Assert.True(Logged("The download sizes of APKs generated from your App Bundle will be"));
            // With the security build the metadata file is replaced: only
            // global-metadata.dat.protected, starting with UPR1, remains.
            var metadata = Path.Combine(Staging, "assets", "bin", "Data", "Managed", "Metadata");
            Assert.False(File.Exists(Path.Combine(metadata, "global-metadata.dat")));
            Assert.StartsWith("UPR1", File.ReadAllText(Path.Combine(metadata, "global-metadata.dat.protected")));
            Assert.True(File.Exists(Path.Combine(Staging, "libs", "arm64-v8a", "libprotectruntime.so")));
        }

        [Fact]
        public void VisualStudioBuildCopiesTheBuiltApkToTheStagingArea()
        {
            EditorUserBuildSettings.androidBuildSystem = AndroidBuildSystem.VisualStudio;
            var solution = Directory.CreateDirectory(Path.Combine("Temp", "VisualStudioOut")).FullName;
            // The Build target writes a line "apk" to
            // Product/$(Platform)/$(Configuration)/Product.apk under the solution folder, which
            // for Release|ARM64 is Product/ARM64/Release/Product.apk.
            File.WriteAllText(Path.Combine(solution, "Product.proj"),
                "<Project><Target Name=\"Build\"><WriteLinesToFile File=\"$(SolutionDir)Product/$(Platform)/$(Configuration)/Product.apk\" Lines=\"apk\" /></Target></Project>");
            // The same project GUID must appear in the project line and in both configuration
            // lines, or the solution would not map Release|ARM64 to the project and it would not
            // be built.
            const string id = "{11111111-2222-3333-4444-555555555555}";
            File.WriteAllText(Path.Combine(solution, "Product.sln"), string.Join("\n",
                "Microsoft Visual Studio Solution File, Format Version 12.00",
                "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Product\", \"Product.proj\", \"" + id + "\"", "EndProject",
                "Global", "\tGlobalSection(SolutionConfigurationPlatforms) = preSolution", "\t\tRelease|ARM64 = Release|ARM64", "\tEndGlobalSection",
                "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution",
                "\t\t" + id + ".Release|ARM64.ActiveCfg = Release|ARM64", "\t\t" + id + ".Release|ARM64.Build.0 = Release|ARM64",
                "\tEndGlobalSection", "EndGlobal", ""));
            // The repository's stubs/bin folder goes first on PATH so the build finds its tools
            // there. The finally block restores PATH even when Build throws, so later tests see
            // the old value.
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + Path.PathSeparator + path);
            try
            {
                Build(Path.Combine(Out, "Game.apk"), BuildOptions.None);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            // WriteLinesToFile ends the line with a newline, hence Trim. Package.apk is the APK
            // the solution built, copied into the staging area.
            Assert.Equal("apk", File.ReadAllText(Path.Combine(Staging, "Package.apk")).Trim());
        }

        [Fact]
        public void MissingJdkStopsTheBuild()
        {
            EditorPrefs.SetBool("JdkUseEmbedded", false);
            EditorPrefs.SetString("JdkPath", Directory.CreateDirectory(Path.Combine(TempDir, "notajdk")).FullName);

            // xUnit's Assert.Throws needs this exact type, so a subclass or any other exception
            // fails the test.
            var e = Assert.Throws<BuildFailedException>(() => Build(Path.Combine(Out, "Game.apk"), BuildOptions.None));

            Assert.Contains("JDK not found", e.Message);
            Assert.True(Directory.Exists(Path.Combine(Staging, "Data")));
            // Even a failed build must hide its progress bar.
            Assert.False(EditorUtility.progressBarVisible);
        }

        [Fact]
        public void PatchBuildPushesTheScriptAssembliesToAReadyDeviceWithThePackage()
        {
            CreateDevice("patchdevice");
            var apk = Path.Combine(TempDir, "installed.apk");
            // The installed package has a lib/arm64-v8a folder, so its lib path on the device can
            // be listed, unlike the package in the next test.
            Zip(apk, "AndroidManifest.xml", "<manifest package=\"com.company.product\"/>", "lib/arm64-v8a/libmono.so", "so");
            Run(Path.Combine(AndroidPlayer, "SDK", "platform-tools", "adb"), "-s patchdevice install -r " + apk);
            // Assembly-CSharp is registered as a compiled script assembly. The asserts expect it
            // to be pushed, while the staged UnityEngine.dll is not.
            CompilationPipeline.Assemblies.Add(new Assembly("Assembly-CSharp"));
            CrashReportingSettings.enabled = true;

            Build(Path.Combine(Out, "Game.apk"), BuildOptions.PatchPackage | BuildOptions.Development, "Data/Managed/Assembly-CSharp.dll");

            // Pushed files go to the package's cache on the sdcard, under ScriptOnly, the editor's
            // Unity version and the mono backend.
            var pushed = Path.Combine(DevicesDir, "patchdevice", "fs", "sdcard", "Android", "data", "com.company.product", "cache", "ScriptOnly",
                UnityEngine.Application.unityVersion, "mono");
            Assert.Equal("content of Data/Managed/Assembly-CSharp.dll", File.ReadAllText(Path.Combine(pushed, "Managed", "Assembly-CSharp.dll")));
            Assert.False(File.Exists(Path.Combine(pushed, "Managed", "UnityEngine.dll")));
            Assert.StartsWith("patchDate=", File.ReadAllText(Path.Combine(pushed, "patch.config")));
            Assert.Empty(CrashReporting.Uploads); // the packaging tasks did not run
        }

        [Fact]
        public void PatchBuildIsRefusedForADeviceWithoutThePackage()
        {
            // The device listed first has the package without native libraries, so its lib folder
            // can't be listed: that device is skipped and the next one is still checked.
            CreateDevice("aliblessdevice");
            var apk = Path.Combine(TempDir, "installed.apk");
            Zip(apk, "AndroidManifest.xml", "<manifest package=\"com.company.product\"/>");
            Run(Path.Combine(AndroidPlayer, "SDK", "platform-tools", "adb"), "-s aliblessdevice install -r " + apk);
            CreateDevice("emptydevice");

            var e = Assert.Throws<BuildFailedException>(() =>
                Build(Path.Combine(Out, "Game.apk"), BuildOptions.PatchPackage, "Data/Managed/Assembly-CSharp.dll"));

            Assert.Contains("Failed to find package com.company.product on device (targetId: emptydevice)", e.Message);
            // The skipped device only gives a log line with the lib path of its package. It does
            // not stop the search.
            Assert.True(Logged("Failed to validate contents of a package 'com.company.product', lib path '/data/app/com.company.product-1/lib'"));
            // Nothing is pushed to a device when the build is refused.
            Assert.False(Directory.Exists(Path.Combine(DevicesDir, "emptydevice", "fs", "sdcard", "Android")));
        }
    }
}
