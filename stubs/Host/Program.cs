// Stands in for the host editor: its install paths (from EDITOR_ROOT), path and file helpers, the
// process wrapper and the console log. These do real work.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEditor.Utils
{
    public static class Paths
    {
        public static string Combine(params string[] components)
        {
            if (components.Length < 1)
                throw new ArgumentException("At least one component must be provided!");
            string path = components[0];
            for (int i = 1; i < components.Length; i++)
                path = Path.Combine(path, components[i]);
            return path;
        }

        public static string ConvertSeparatorsToUnity(string path) => path.Replace('\\', '/');
    }

    /// <summary>A process whose standard output and error are collected while it runs.</summary>
    public class Program : IDisposable
    {
        protected Process _process;
        readonly List<string> m_Output = new List<string>();
        readonly List<string> m_Error = new List<string>();

        protected Program()
        {
            _process = new Process();
        }

        public Program(ProcessStartInfo si) : this()
        {
            _process.StartInfo = si;
        }

        public void Start()
        {
            var si = _process.StartInfo;
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_Output) m_Output.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_Error) m_Error.Add(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public int ExitCode => _process.ExitCode;

        public void WaitForExit() => _process.WaitForExit();

        public bool WaitForExit(int milliseconds)
        {
            if (!_process.WaitForExit(milliseconds))
                return false;
            _process.WaitForExit(); // lets the asynchronous reads drain
            return true;
        }

        public string[] GetStandardOutput() { lock (m_Output) return m_Output.ToArray(); }
        public string[] GetErrorOutput() { lock (m_Error) return m_Error.ToArray(); }
        public string GetStandardOutputAsString() => string.Concat(GetStandardOutput().Select(l => l + "\n"));
        public string GetErrorOutputAsString() => string.Concat(GetErrorOutput().Select(l => l + "\n"));

        public void Dispose()
        {
            _process.Dispose();
        }
    }
}

namespace UnityEditor
{
    public static class EditorApplication
    {
        /// <summary>
        /// Unity reports where the running editor is installed, but this stub builds its paths from
        /// the EDITOR_ROOT variable, so with it unset applicationPath is "/Editor/editor".
        /// </summary>
        static string Root => (Environment.GetEnvironmentVariable("EDITOR_ROOT") ?? "").Replace('\\', '/').TrimEnd('/');
        public static string applicationPath => Root + "/Editor/editor";
        public static string applicationContentsPath => Root + "/Editor/Data";
    }

    public static class BuildPipeline
    {
        /// <summary>
        /// Only Android is answered here and other targets throw, unlike the editor, which has a
        /// playback engine directory for each installed platform.
        /// </summary>
        public static string GetPlaybackEngineDirectory(BuildTarget target, BuildOptions options)
        {
            if (target != BuildTarget.Android)
                throw new NotSupportedException("No playback engine for " + target);
            return EditorApplication.applicationContentsPath + "/PlaybackEngines/AndroidPlayer";
        }

        public static string GetBuildToolsDirectory(BuildTarget target) =>
            GetPlaybackEngineDirectory(target, BuildOptions.None) + "/Tools";

        public static string GetBuildTargetName(BuildTarget target) => target.ToString();

        /// <summary>
        /// Every target other than Android falls into Standalone here, while Unity maps each target
        /// to its own group, such as iOS to iOS.
        /// </summary>
        public static BuildTargetGroup GetBuildTargetGroup(BuildTarget target) =>
            target == BuildTarget.Android ? BuildTargetGroup.Android : BuildTargetGroup.Standalone;
    }

    public static class FileUtil
    {
        public static void CopyFileOrDirectory(string source, string dest)
        {
            if (Directory.Exists(source))
            {
                CopyDirectoryRecursiveFiltered(source, dest, true, null);
                return;
            }
            var parent = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            File.Copy(source, dest, true);
        }

        public static void MoveFileOrDirectory(string source, string dest)
        {
            if (Directory.Exists(source))
                Directory.Move(source, dest);
            else
                File.Move(source, dest);
        }

        public static bool DeleteFileOrDirectory(string path)
        {
            if (File.Exists(path)) { File.Delete(path); return true; }
            if (Directory.Exists(path)) { Directory.Delete(path, true); return true; }
            return false;
        }

        /// <summary>Copies the files under source whose full path (forward slashes) does not match excludeRegex.</summary>
        public static void CopyDirectoryRecursiveFiltered(string source, string target, bool overwrite, string excludeRegex)
        {
            var exclude = string.IsNullOrEmpty(excludeRegex) ? null : new Regex(excludeRegex);
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                if (exclude != null && exclude.IsMatch(file.Replace('\\', '/')))
                    continue;
                var dest = Path.Combine(target, Path.GetFileName(file));
                if (overwrite || !File.Exists(dest))
                    File.Copy(file, dest, true);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                if (exclude != null && exclude.IsMatch(dir.Replace('\\', '/')))
                    continue;
                CopyDirectoryRecursiveFiltered(dir, Path.Combine(target, Path.GetFileName(dir)), overwrite, excludeRegex);
            }
        }

        /// <summary>The total size in bytes of the files under path.</summary>
        public static long GetDirectorySize(string path) =>
            new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Unity's LogType also has Assert and Exception and is numbered Error 0, Assert 1, Warning 2,
    /// Log 3, Exception 4, so int casts of these values do not match Unity.
    /// </summary>
    public enum LogType { Error, Warning, Log }

    /// <summary>The console: writes each message and keeps it in Messages.</summary>
    public static class Debug
    {
        public struct Message
        {
            public LogType type;
            public string text;
            public override string ToString() => type + ": " + text;
        }

        public static readonly List<Message> Messages = new List<Message>();

        static void Write(LogType type, object message)
        {
            var text = message?.ToString() ?? "Null";
            lock (Messages) Messages.Add(new Message { type = type, text = text });
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(type == LogType.Log ? text : type + ": " + text);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));

        public static void ClearMessages() { lock (Messages) Messages.Clear(); }
    }
}
