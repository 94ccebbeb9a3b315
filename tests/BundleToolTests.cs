/*
 * Checks the bundletool and addr2line wrappers against the Java, SDK and NDK tools of the test
 * setup. A bundle zipped by the test is turned into APKs in a staging folder, and their sizes are
 * then read back. Checking or installing with no APKs built, or signing with a missing custom
 * keystore, must throw BundleToolException.
 */
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.Android;
using Xunit;

namespace AndroidExtensions.Tests
{
    public class BundleToolTests : EditorTestBase
    {
        [Fact]
        public void BuildsApksOfABundleAndReportsTheirSizes()
        {
            var aab = Path.Combine(TempDir, "Game.aab");
            Zip(aab, "base/manifest/AndroidManifest.xml", "<manifest package=\"com.example.game\"/>", "base/dex/classes.dex", "dex");
            var staging = Directory.CreateDirectory(Path.Combine(TempDir, "staging")).FullName;
            var java = AndroidJavaTools.GetInstanceOrThrow();

            // BuildApks writes into staging and CheckApksSize reads from there, so both get the
            // same folder, in this order.
            BundleToolWrapper.BuildApks(java, AndroidSDKTools.GetInstanceOrThrow(), aab, staging);
            var sizes = BundleToolWrapper.CheckApksSize(java, staging);

            Assert.Equal(new[] { "bundle.apks" }, Directory.GetFileSystemEntries(staging).Select(Path.GetFileName));
            Assert.InRange(sizes.Item1, 1, sizes.Item2);
        }

        [Fact]
        public void NeedsBuiltApksToCheckOrInstall()
        {
            var staging = Directory.CreateDirectory(Path.Combine(TempDir, "staging")).FullName;
            var java = AndroidJavaTools.GetInstanceOrThrow();
            var adb = ADB.GetInstance();

            // The staging folder is empty, so neither call finds a bundle.apks to work on.
            Assert.Throws<BundleToolException>(() => BundleToolWrapper.CheckApksSize(java, staging));
            Assert.Throws<BundleToolException>(() => BundleToolWrapper.InstallApks(java, adb, staging, new AndroidDevice(adb, "dev")));
        }

        [Fact]
        public void CustomKeystoreMustExistToSign()
        {
            PlayerSettings.Android.useCustomKeystore = true;
            PlayerSettings.Android.keystoreName = "missing.keystore";
            var staging = Directory.CreateDirectory(Path.Combine(TempDir, "staging")).FullName;

            var e = Assert.Throws<BundleToolException>(() => BundleToolWrapper.BuildApks(
                AndroidJavaTools.GetInstanceOrThrow(), AndroidSDKTools.GetInstanceOrThrow(), Path.Combine(TempDir, "Game.aab"), staging));

            Assert.StartsWith("Problem with signing APKs file", e.Message);
            Assert.Contains("missing.keystore", e.Message);
        }

        [Fact]
        public void Addr2LineSymbolizesAFunctionOfALibraryWithDebugInfo()
        {
            var source = Path.Combine(TempDir, "answer.c");
            var lib = Path.Combine(TempDir, "libanswer.so");
            File.WriteAllText(source, "int the_answer(int x)\n{\n    return x * 42;\n}\n");
            // Builds an ARM64 Android shared library without the C runtime, linked by lld, with -g
            // so addr2line can find the source line.
            Run(Path.Combine(AndroidPlayer, "NDK", "toolchains", "llvm", "prebuilt", "linux-x86_64", "bin", "clang"),
                "--target=aarch64-linux-android21 -shared -nostdlib -fuse-ld=lld -g -o \"" + lib + "\" \"" + source + "\"");
            // llvm-nm prints address, type and name on each line, so the line ending in the_answer
            // holds the function's hex address as its first field.
            var symbol = Run("llvm-nm", "\"" + lib + "\"").Split('\n').First(l => l.EndsWith(" the_answer"));

            // The returned lines are joined so both checks search the whole output.
            var output = string.Join("\n", Addr2LineWrapper.Run(lib, new[] { "0x" + symbol.Split(' ')[0] }));

            Assert.Contains("the_answer", output);
            Assert.Contains("answer.c:", output);
        }
    }
}
