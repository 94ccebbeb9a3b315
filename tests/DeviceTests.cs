/*
 * Checks how Android devices are read and used, with devices set up by CreateDevice from a serial,
 * a GLES version string and pairs of property names and values. AndroidDeviceInfo is built per
 * serial through the shared ADB instance and tested for display name, architectures, graphics
 * support and messages. The remaining tests go through the deployment targets extension from
 * ModuleManager, which lists devices, checks them against the project's requirements, streams
 * their logs and installs and starts builds. WaitFor polls for the logger's results.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEditor;
using UnityEditor.Android;
using UnityEditor.DeploymentTargets;
using UnityEditor.Modules;
using Xunit;

namespace AndroidExtensions.Tests
{
    public class DeviceTests : EditorTestBase
    {
        static AndroidDeviceInfo Info(string serial) => new AndroidDeviceInfo(ADB.GetInstance(), serial);

        static IDeploymentTargetsExtension Extension(out IDeploymentTargetsMainThreadContext context)
        {
            var extension = ModuleManager.GetDeploymentTargetsExtension(BuildTargetGroup.Android, BuildTarget.Android);
            context = extension.GetMainThreadContext(true);
            return extension;
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 50 ms for up to 10 seconds. The deadline is only checked while the
            // condition is false, so a condition that is already met returns at once, and a
            // timeout fails the test naming what was awaited.
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void DeviceInfoReadsAStandInDevice()
        {
            CreateDevice("emu1", "OpenGL ES 3.2", "ro.product.brand", "my_brand", "ro.product.model", "SAMSUNG-SM_G-9",
                "ro.product.cpu.abilist", "arm64-v8a,armeabi-v7a", "ro.build.version.sdk", "29");
            var info = Info("emu1");

            // The brand my_brand becomes My Brand, the model SAMSUNG-SM_G-9 becomes SM G 9, and
            // the serial follows in parentheses.
            Assert.Equal("My Brand SM G 9 (emu1)", info.DisplayName);
            Assert.Equal(AndroidArchitecture.ARM64 | AndroidArchitecture.ARMv7, info.SupportedArchitectures);
            // The 3.2 device reports AEP with its version, unlike the 3.1 device of the next test.
            Assert.Equal("gles 3.2 AEP", info.GLESVersionString);
            Assert.Equal(2048UL * 1024, info.TotalMemory);
            Assert.Equal(29, info.SDKVersion);
        }

        [Fact]
        public void DeviceWithoutNameOrKnownAbiListFallsBack()
        {
            // The abilist names only x86_64, which gives no flag here, so abi and abi2 are read:
            // x86 adds nothing and armeabi-v7a gives ARMv7.
            CreateDevice("bare", "OpenGL ES 3.1", "ro.product.cpu.abilist", "x86_64", "ro.product.cpu.abi", "x86",
                "ro.product.cpu.abi2", "armeabi-v7a");
            var info = Info("bare");

            // With no brand or model the serial alone is the name.
            Assert.Equal("bare", info.DisplayName);
            Assert.Equal(AndroidArchitecture.ARMv7, info.SupportedArchitectures);
            Assert.Equal("gles 3.1", info.GLESVersionString);
        }

        /// <summary>
        /// Vulkan versions follow the Vulkan encoding, so 1 &lt;&lt; 22 is 1.0. GLES minimums put
        /// the major version above bit 16, so (3 &lt;&lt; 16) | 2 is 3.2. Each row asks for
        /// something the device lacks.
        /// </summary>
        [Theory]
        [InlineData("OpenGL ES 3.2", 1 << 22, 0, false, "the Vulkan Graphics API")]
        [InlineData("OpenGL ES 3.0", 0, (3 << 16) | 2, false, "lower the OpenGL ES 3.x")]
        [InlineData("OpenGL ES 3.1", 0, (3 << 16) | 1, true, "Android Extension Pack")]
        public void GraphicsMismatchNamesWhatToChange(string gles, int vulkan, int glesMin, bool aep, string expected)
        {
            var dir = CreateDevice("gfx", gles, "ro.build.version.sdk", "29", "ro.build.type", "user");
            // The features file lists only a touchscreen, so no row's requirement is met.
            File.WriteAllText(Path.Combine(dir, "features"), "feature:android.hardware.touchscreen\n");

            Assert.False(Info("gfx").SupportsGraphicsAPI(vulkan, glesMin, aep, out var message));
            Assert.Contains(expected, message);
        }

        [Fact]
        public void IncompatibleArchitectureMessages()
        {
            CreateDevice("arm64", "OpenGL ES 3.2", "ro.product.cpu.abilist", "arm64-v8a");
            CreateDevice("x86", "OpenGL ES 3.2", "ro.product.cpu.abilist", "x86");

            Assert.StartsWith("You are trying to install ARMv7 APK to ARM64 device. Please select ARM64",
                Info("arm64").GenerateIncompatibleArchitectureMessage(AndroidArchitecture.ARMv7));
            Assert.Equal("You are trying to install ARMv7 APK to unsupported device. ARMv7 is not currently supported.",
                Info("x86").GenerateIncompatibleArchitectureMessage(AndroidArchitecture.ARMv7));
            // An empty architecture gives an exception rather than a message.
            Assert.Throws<ApplicationException>(() => Info("arm64").GenerateIncompatibleArchitectureMessage(AndroidArchitecture.None));
        }

        [Fact]
        public void ExtensionListsDevicesWithTheirState()
        {
            CreateDevice("ready1");
            File.WriteAllText(Path.Combine(CreateDevice("off1"), "state"), "offline\n");

            var targets = Extension(out var context).GetKnownTargets(context);

            Assert.Equal(new[] { "off1:NotReady", "ready1:Ready" },
                targets.Select(t => t.id.id + ":" + t.status).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void ExtensionChecksDeviceAgainstRequirements()
        {
            CreateDevice("dev", "OpenGL ES 3.2", "ro.build.version.sdk", "21", "ro.product.cpu.abilist", "arm64-v8a");
            var target = Extension(out var context).GetTargetInfo(context, "dev");
            // A new requirements object is built on each call, so each check follows the settings
            // changed just before it.
            Func<DeploymentTargetCompatibility> check = () => target.CheckTarget(new AndroidDeploymentTargetRequirements(BuildTarget.Android));

            PlayerSettings.Android.minSdkVersion = AndroidSdkVersions.AndroidApiLevel24;
            var tooOld = check();
            Assert.False(tooOld.compatible);
            Assert.Contains("API level 21, while minimum API level of the project is set to 24", tooOld.message);

            // The API level now passes, leaving only the mismatch of an ARMv7 build on an
            // arm64-v8a device.
            PlayerSettings.Android.minSdkVersion = AndroidSdkVersions.AndroidApiLevel21;
            PlayerSettings.Android.targetArchitectures = AndroidArchitecture.ARMv7;
            var wrongArch = check();
            Assert.False(wrongArch.compatible);
            Assert.Contains("ARMv7 APK to ARM64 device", wrongArch.message);

            PlayerSettings.Android.targetArchitectures = AndroidArchitecture.ARM64;
            var fine = check();
            Assert.True(fine.compatible);
            Assert.Null(fine.message);
        }

        [Fact]
        public void LoggerStartsClearsAndStops()
        {
            var log = Path.Combine(CreateDevice("dev"), "log");
            File.WriteAllText(log, "line one\n");
            var logger = Extension(out var context).GetTargetLogger(context, "dev");
            // A concurrent queue, since the logger adds lines while the test thread reads them in
            // WaitFor.
            var lines = new ConcurrentQueue<string>();
            logger.logMessage += (type, message) => lines.Enqueue(message);

            logger.Start();
            try
            {
                WaitFor(() => lines.Contains("line one"), "the log's first line");

                // Clear waits only briefly for "logcat -c", so the restarted logcat may show the
                // old line once more before the log is empty.
                logger.Clear();
                WaitFor(() => File.ReadAllText(log) == "", "the device log cleared");
                File.AppendAllText(log, "line two\n");
                WaitFor(() => lines.Contains("line two"), "a line logged after the clear");
            }
            finally
            {
                // Stopped in finally so the logger ends even when a wait times out.
                logger.Stop();
            }

            // Clearing the log of a stopped logger leaves it stopped.
            logger.Clear();
            WaitFor(() => File.ReadAllText(log) == "", "the device log cleared again");
            File.AppendAllText(log, "line three\n");
            // Nothing is expected to arrive, so a fixed wait comes before checking that the
            // stopped logger passed on no new line.
            Thread.Sleep(800);
            Assert.DoesNotContain("line three", lines);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BuildAndRunInstallsAndStartsThePackage(bool appBundle)
        {
            var dir = CreateDevice("dev");
            var installPath = Path.Combine(TempDir, appBundle ? "Game.aab" : "Game.apk");
            // A bundle keeps its manifest under base/manifest and its dex under base/dex, while an
            // APK keeps both at its root.
            Zip(installPath, (appBundle ? "base/manifest/" : "") + "AndroidManifest.xml", "<manifest package=\"com.example.game\"/>",
                appBundle ? "base/dex/classes.dex" : "classes.dex", "dex");
            var properties = new AndroidBuildProperties
            {
                PackageName = "com.example.game",
                ActivityWithLaunchIntent = "com.unity3d.player.UnityPlayerActivity",
                StagingArea = Directory.CreateDirectory(Path.Combine(TempDir, "staging")).FullName,
                InstallPath = installPath,
                BuildAppBundle = appBundle
            };

            Extension(out var context).LaunchBuildOnTarget(context, properties, "dev");

            Assert.True(File.Exists(Path.Combine(dir, "packages", "com.example.game")));
            // The started file records the launched component as package/activity.
            Assert.Equal("com.example.game/com.unity3d.player.UnityPlayerActivity", File.ReadAllText(Path.Combine(dir, "started")).Trim());
        }
    }
}
