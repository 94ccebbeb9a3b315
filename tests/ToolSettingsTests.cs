/*
 * Exercises AndroidExternalToolsSettings and the SDK, NDK, JDK and Gradle root objects: where the
 * default paths point, what each root's Validate and ValidateWithErrorMessage accept or report,
 * how a custom path is stored or refused, and how keystore names follow the dedicated keystore
 * folder. Helper methods build minimal tool folders under the temporary directory: an NDK with
 * only a source.properties revision, and a JDK whose java script prints the given version lines.
 * The last test turns on InternalEditorUtility.isHumanControllingUs so that queued dialog and
 * folder panel answers drive the lookup of a missing NDK.
 */
using System;
using System.IO;
using UnityEditor;
using UnityEditor.Android;
using UnityEditorInternal;
using Xunit;

namespace AndroidExtensions.Tests
{
    public class ToolSettingsTests : EditorTestBase
    {
        string Ndk(string name, string revision)
        {
            var dir = Directory.CreateDirectory(Path.Combine(TempDir, name)).FullName;
            // The revision is given as Pkg.Revision, and the error messages below echo that value.
            File.WriteAllText(Path.Combine(dir, "source.properties"), "Pkg.Desc = Android NDK\nPkg.Revision = " + revision + "\n");
            return dir;
        }

        string Jdk(string name, string versionLines, bool javac = true)
        {
            var dir = Path.Combine(TempDir, name);
            // java -version writes to standard error, so the script prints the lines there.
            WriteScript(Path.Combine(dir, "bin", "java"), "cat >&2 <<'V'\n" + versionLines + "\nV");
            // Leaving out javac makes the folder a bare runtime, which the last JDK check expects
            // to be reported as no JDK.
            if (javac)
                WriteScript(Path.Combine(dir, "bin", "javac"), "exit 0");
            return dir;
        }

        /// <summary>
        /// Compares paths in full form without a trailing slash, so /a/b/ and /a/b match.
        /// </summary>
        static string Full(string path) => Path.GetFullPath(path).TrimEnd('/');

        [Fact]
        public void KeystoreInTheOldDedicatedFolderIsNamedByItsFullPath()
        {
            var project = Directory.GetCurrentDirectory();
            var other = Directory.CreateDirectory(Path.Combine(TempDir, "keys")).FullName;
            // Starts in the project folder, so the relative keystore name below belongs to it.
            AndroidExternalToolsSettings.keystoresDedicatedLocation = project;
            PlayerSettings.Android.keystoreName = "user.keystore";

            // A folder that does not exist is ignored, and the previous location is kept.
            AndroidExternalToolsSettings.keystoresDedicatedLocation = Path.Combine(TempDir, "missing");
            Assert.Equal(project, AndroidExternalToolsSettings.keystoresDedicatedLocation);

            AndroidExternalToolsSettings.keystoresDedicatedLocation = other;
            Assert.Equal(other, AndroidExternalToolsSettings.keystoresDedicatedLocation);
            // Moving to another folder rewrites the relative name as a full path in the old
            // folder: user.keystore becomes the project path joined with user.keystore.
            Assert.Equal(Path.Combine(project, "user.keystore"), PlayerSettings.Android.keystoreName);

            PlayerSettings.Android.keystoreName = "../elsewhere.keystore";
            AndroidExternalToolsSettings.keystoresDedicatedLocation = project;
            // A name that climbs out with .. is left as written when the folder changes.
            Assert.Equal("../elsewhere.keystore", PlayerSettings.Android.keystoreName);
        }

        [Fact]
        public void EmbeddedToolFoldersComeFromTheEditorInstallAndValidate()
        {
            // With cleared preferences, each path is the embedded folder in the editor's
            // AndroidPlayer tree.
            Assert.Equal(Full(Path.Combine(AndroidPlayer, "SDK")), Full(AndroidExternalToolsSettings.sdkRootPath));
            Assert.Equal(Full(Path.Combine(AndroidPlayer, "NDK")), Full(AndroidExternalToolsSettings.ndkRootPath));
            Assert.Equal(Full(Path.Combine(AndroidPlayer, "OpenJDK")), Full(AndroidExternalToolsSettings.jdkRootPath));
            Assert.Equal(Full(Path.Combine(AndroidPlayer, "Tools", "gradle")), Full(AndroidExternalToolsSettings.gradlePath));

            Assert.Null(AndroidSDKRoot.GetInstance().ValidateWithErrorMessage(AndroidExternalToolsSettings.sdkRootPath));
            Assert.Null(AndroidNDKRoot.GetInstance().ValidateWithErrorMessage(AndroidExternalToolsSettings.ndkRootPath));
            Assert.Null(AndroidJavaRoot.GetInstance().ValidateWithErrorMessage(AndroidExternalToolsSettings.jdkRootPath));
            Assert.Null(AndroidGradleRoot.GetInstance().ValidateWithErrorMessage(AndroidExternalToolsSettings.gradlePath));
        }

        [Fact]
        public void NdkFolderNeedsRevision19()
        {
            var root = AndroidNDKRoot.GetInstance();
            // Revision 19 passes; revision 21 is refused, and the detected revision appears in the
            // message.
            Assert.True(root.Validate(Ndk("right", "19.0.5232133")));

            var wrong = root.ValidateWithErrorMessage(Ndk("wrong", "21.0.6113669"));
            Assert.Contains("NDK 21.0.6113669 detected", wrong);

            // A folder without source.properties is identified through RELEASE.TXT, whose r16b tag
            // appears in the message.
            var old = Directory.CreateDirectory(Path.Combine(TempDir, "old")).FullName;
            File.WriteAllText(Path.Combine(old, "RELEASE.TXT"), "r16b (64-bit)\n");
            Assert.Contains("NDK r16b", root.ValidateWithErrorMessage(old));
        }

        [Fact]
        public void JdkFolderNeedsJava8SixtyFourBitAndJavac()
        {
            var root = AndroidJavaRoot.GetInstance();
            // Java 8 with a 64-Bit VM line and a javac passes; version 11 and a VM line without
            // 64-Bit are named by version, and a missing javac reads as no JDK.
            Assert.Null(root.ValidateWithErrorMessage(Jdk("ok", "java version \"1.8.0_152\"\nJava HotSpot(TM) 64-Bit Server VM (build 25.152-b16, mixed mode)")));
            Assert.Equal("Incompatible Java version '11'.",
                root.ValidateWithErrorMessage(Jdk("eleven", "openjdk version \"11.0.2\" 2019-01-15\nOpenJDK 64-Bit Server VM 18.9 (build 11.0.2+9, mixed mode)")));
            Assert.Equal("Incompatible Java version '8'.",
                root.ValidateWithErrorMessage(Jdk("x86", "java version \"1.8.0_152\"\nJava HotSpot(TM) Client VM (build 25.152-b16, mixed mode)")));
            Assert.Equal("Unable to detect JDK in the selected directory.",
                root.ValidateWithErrorMessage(Jdk("jre", "java version \"1.8.0_152\"\n64-Bit Server VM", javac: false)));
        }

        [Fact]
        public void SdkFolderNeedsSdkManagerInCmdlineToolsOrLegacyTools()
        {
            var root = AndroidSDKRoot.GetInstance();
            var cmdline = Path.Combine(TempDir, "cmdline");
            WriteScript(Path.Combine(cmdline, "cmdline-tools", "latest", "bin", "sdkmanager"), "exit 0");
            var legacy = Path.Combine(TempDir, "legacy");
            WriteScript(Path.Combine(legacy, "tools", "bin", "sdkmanager"), "exit 0");
            // A folder that holds only a platforms subfolder and no sdkmanager must fail.
            var none = Directory.CreateDirectory(Path.Combine(TempDir, "none", "platforms")).Parent.FullName;

            Assert.True(root.Validate(cmdline));
            Assert.True(root.Validate(legacy));
            Assert.Contains(AndroidSDKTools.SdkToolsNotFoundMessage, root.ValidateWithErrorMessage(none));
        }

        [Fact]
        public void GradleFolderNeedsExactlyOneLauncherJar()
        {
            var root = AndroidGradleRoot.GetInstance();
            var lib = Directory.CreateDirectory(Path.Combine(TempDir, "gradle", "lib")).FullName;
            var gradle = Path.GetDirectoryName(lib);
            // No launcher jar fails, one passes, and a second one makes it fail again.
            Assert.False(root.Validate(gradle));
            File.WriteAllText(Path.Combine(lib, "gradle-launcher-6.1.1.jar"), "");
            Assert.True(root.Validate(gradle));
            File.WriteAllText(Path.Combine(lib, "gradle-launcher-6.7.1.jar"), "");
            Assert.False(root.Validate(gradle));
        }

        [Fact]
        public void CustomPathIsStoredEmptyGoesBackToEmbeddedInvalidThrows()
        {
            var embedded = AndroidExternalToolsSettings.ndkRootPath;
            var ndk = Ndk("custom", "19.0.5232133");
            var root = AndroidNDKRoot.GetInstance();

            AndroidExternalToolsSettings.ndkRootPath = ndk;
            // After SyncPreferences, the stored custom path turns UseEmbedded off.
            root.SyncPreferences();
            Assert.False(root.UseEmbedded);
            Assert.Equal(ndk, AndroidExternalToolsSettings.ndkRootPath);

            // The setter refuses revision 18 by throwing, and the previous path stays stored.
            Assert.ThrowsAny<Exception>(() => AndroidExternalToolsSettings.ndkRootPath = Ndk("bad", "18.1.5063045"));
            Assert.Equal(ndk, AndroidExternalToolsSettings.ndkRootPath);
            root.SyncPreferences();
            Assert.False(root.UseEmbedded);
            Assert.Equal(ndk, AndroidExternalToolsSettings.ndkRootPath);

            // An empty path brings the root back to the embedded NDK.
            AndroidExternalToolsSettings.ndkRootPath = "";
            root.SyncPreferences();
            Assert.True(root.UseEmbedded);
            Assert.Equal(embedded, AndroidExternalToolsSettings.ndkRootPath);
        }

        [Fact]
        public void GetInstanceOrThrowThrowsUnattendedAndAsksAPerson()
        {
            var root = AndroidNDKRoot.GetInstance();
            // Points the root at a folder that does not exist, so the lookup cannot find an NDK.
            root.UseEmbedded = false;
            root.CustomDirectory = Path.Combine(TempDir, "missing");
            // With no person at the controls, the lookup throws with NdkNotFoundMessage.
            var ex = Assert.ThrowsAny<Exception>(() => AndroidNDKTools.GetInstanceOrThrow());
            Assert.Equal(AndroidNDKTools.NdkNotFoundMessage, ex.Message);

            // A wrong folder first: the error dialog's "Browse" reopens the panel.
            var ndk = Ndk("chosen", "19.0.5232133");
            // With a person at the controls the folder panel opens: its first answer is a revision
            // 21 NDK, the true dialog answer reopens the panel, and its second answer is accepted.
            InternalEditorUtility.isHumanControllingUs = true;
            EditorUtility.FolderPanelAnswers.Enqueue(Ndk("wrong", "21.0.6113669"));
            EditorUtility.FolderPanelAnswers.Enqueue(ndk);
            EditorUtility.DialogAnswers.Enqueue(true);

            Assert.NotNull(AndroidNDKTools.GetInstanceOrThrow());
            Assert.Equal(ndk, AndroidExternalToolsSettings.ndkRootPath);
            // Clang resolves under the chosen NDK folder.
            Assert.StartsWith(ndk, AndroidNDKTools.GetInstance().Clang);
            // Both panel answers were used, so the panel opened twice.
            Assert.Empty(EditorUtility.FolderPanelAnswers);
        }
    }
}
