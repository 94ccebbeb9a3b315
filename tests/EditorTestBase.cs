/*
 * Gives every test an isolated environment. The constructor makes a temporary folder with home,
 * project and devices subfolders, points environment variables at them, clears the Android tool
 * variables, makes the project folder the working directory and resets editor statics. Dispose
 * returns to the repository root and deletes the whole tree. Helpers write executable shell
 * scripts, device folders and zip archives, and run processes. Parallel runs are disabled for the
 * assembly because the working directory, environment variables and editor statics are shared by
 * the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using UnityEditor;
using UnityEditor.Android;
using UnityEditorInternal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AndroidExtensions.Tests
{
    /// <summary>
    /// Each test gets default editor settings, the stand-in editor install, and its own home,
    /// project and device folders under a temporary directory, which is also the working folder.
    /// </summary>
    public abstract class EditorTestBase : IDisposable
    {
        /// <summary>
        /// Computed once from this source file's path: the parent of its folder.
        /// </summary>
        protected static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// EDITOR_ROOT points here; AndroidPlayer below is the folder where the tool settings tests
        /// expect the embedded SDK, NDK, OpenJDK and Gradle folders.
        /// </summary>
        protected static readonly string EditorRoot = Path.Combine(RepoRoot, "stubs", "editor");
        protected static readonly string AndroidPlayer = Path.Combine(EditorRoot, "Editor", "Data", "PlaybackEngines", "AndroidPlayer");
        protected readonly string TempDir;
        protected readonly string DevicesDir;

        protected EditorTestBase()
        {
            // CreateTempSubdirectory gives each test a unique folder, so tests never see one
            // another's files.
            TempDir = Directory.CreateTempSubdirectory("androidext").FullName;
            DevicesDir = Directory.CreateDirectory(Path.Combine(TempDir, "devices")).FullName;
            Environment.SetEnvironmentVariable("EDITOR_ROOT", EditorRoot);
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(TempDir, "home")).FullName);
            Environment.SetEnvironmentVariable("ANDROID_DEVICES_DIR", DevicesDir);
            // Setting a variable to null removes it, so a developer's own SDK, NDK or JDK settings
            // cannot reach the tool lookups.
            foreach (var name in new[] { "ANDROID_SDK_ROOT", "ANDROID_HOME", "ANDROID_NDK_ROOT", "ANDROID_NDK_HOME", "JAVA_HOME" })
                Environment.SetEnvironmentVariable(name, null);
            // Relative paths, such as the Gradle template path, resolve against this project
            // folder.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(TempDir, "project")).FullName);

            // Static editor state outlives a single test in the same process, so settings,
            // preferences, queued answers and recorded messages are all reset here.
            PlayerSettings.Reset();
            EditorUserBuildSettings.Reset();
            EditorPrefs.DeleteAll();
            EditorUtility.Reset();
            UnityEngine.Debug.ClearMessages();
            InternalEditorUtility.isHumanControllingUs = false;
            InternalEditorUtility.inBatchMode = false;
            Unsupported.sourceBuild = false;
            Unsupported.developerMode = false;
            UnityEditor.CrashReporting.CrashReportingSettings.enabled = false;
            UnityEditor.CrashReporting.CrashReporting.Uploads.Clear();
            UnityEditor.Analytics.EditorAnalytics.SentEvents.Clear();
            AndroidAssetPackImporter.Registered.Clear();
            UnityEditor.Compilation.CompilationPipeline.Assemblies.Clear();
            EditorGUILayout.PopupChoices.Clear();
            // These run after EditorPrefs.DeleteAll, so each tool root syncs against cleared
            // preferences.
            AndroidSDKRoot.GetInstance().SyncPreferences();
            AndroidNDKRoot.GetInstance().SyncPreferences();
            AndroidJavaRoot.GetInstance().SyncPreferences();
            AndroidGradleRoot.GetInstance().SyncPreferences();
        }

        public void Dispose()
        {
            // Leaves the temporary tree before deleting it recursively with all its contents.
            Directory.SetCurrentDirectory(RepoRoot);
            Directory.Delete(TempDir, true);
        }

        /// <summary>
        /// CallerFilePath supplies this file's build-time path, tests/EditorTestBase.cs, so two
        /// GetDirectoryName calls yield the repository root.
        /// </summary>
        static string FindRepoRoot([System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(sourceFile));
        }

        /// <summary>Writes an executable shell script.</summary>
        protected static string WriteScript(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Adds execute permission for user, group and others while keeping the existing mode
            // bits; this API works only on Unix.
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            return path;
        }

        /// <summary>A device folder for the adb stand-in; properties are "key", "value" pairs.</summary>
        protected string CreateDevice(string serial, string gles = "OpenGL ES 3.2", params string[] properties)
        {
            var dir = Directory.CreateDirectory(Path.Combine(DevicesDir, serial)).FullName;
            var lines = new System.Text.StringBuilder();
            // Reads properties in pairs and drops a trailing unpaired key; for example ("ro.x",
            // "1") becomes the line [ro.x]: [1].
            for (var i = 0; i + 1 < properties.Length; i += 2)
                lines.AppendFormat("[{0}]: [{1}]\n", properties[i], properties[i + 1]);
            File.WriteAllText(Path.Combine(dir, "properties"), lines.ToString());
            // Memory and features are the same for every device; only the GLES line varies with
            // the argument.
            File.WriteAllText(Path.Combine(dir, "meminfo"), "MemTotal:        2048 kB\n");
            File.WriteAllText(Path.Combine(dir, "features"), "feature:android.hardware.vulkan.version=4198400\n");
            File.WriteAllText(Path.Combine(dir, "gles"), "GLES: Vendor, Renderer, " + gles + "\n");
            File.WriteAllText(Path.Combine(dir, "log"), "");
            return dir;
        }

        /// <summary>Writes a zip (an APK, App Bundle) of the given entry names and texts.</summary>
        protected static void Zip(string path, params string[] nameAndText)
        {
            // Expects an even count: name, text, name, text, each pair becoming one entry.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                for (var i = 0; i < nameAndText.Length; i += 2)
                    using (var writer = new StreamWriter(zip.CreateEntry(nameAndText[i]).Open()))
                        writer.Write(nameAndText[i + 1]);
        }

        /// <summary>Runs a program to its end and returns its standard output.</summary>
        protected static string Run(string fileName, string arguments, string workingDirectory = null)
        {
            var psi = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? "" };
            using (var process = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot block
                // the child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit fails the test, with the command line as the message.
                Assert.True(process.ExitCode == 0, fileName + " " + arguments + " failed");
                return output;
            }
        }
    }
}
