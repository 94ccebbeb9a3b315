// Stands in for the host editor: the analytics and crash-reporting services. They record what
// was sent and answer success.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Analytics;

namespace UnityEditor.Analytics
{
    public static class EditorAnalytics
    {
        public struct SentEvent
        {
            public string name;
            public object data;
            public int version;
        }

        public static bool enabled { get; set; } = true;
        public static readonly List<SentEvent> SentEvents = new List<SentEvent>();

        /// <summary>
        /// Records the event and answers Ok even when enabled is false, while Unity's editor sends
        /// it to the analytics service.
        /// </summary>
        public static AnalyticsResult SendEventWithLimit(string eventName, object parameters, int ver = 1)
        {
            SentEvents.Add(new SentEvent { name = eventName, data = parameters, version = ver });
            return AnalyticsResult.Ok;
        }
    }
}

namespace UnityEditor.CrashReporting
{
    public static class CrashReportingSettings
    {
        public static bool enabled { get; set; }
    }

    public static class CrashReporting
    {
        public struct Upload
        {
            public string path;
            public string[] files;
            public bool waitForExit;
        }

        public static string authToken { get; set; } = "stand-in-usym-token";
        public static readonly List<Upload> Uploads = new List<Upload>();

        public static string GetUsymUploadAuthToken() => authToken;

        /// <summary>Records the files under path that fileRegex selects (empty: all), narrowed to those that includeRegex names when it is given.</summary>
        public static void UploadSymbolsInPath(string authToken, string path, string fileRegex, string includeRegex, bool waitForExit)
        {
            var files = Directory.Exists(path)
                ? Directory.GetFiles(path, "*", SearchOption.AllDirectories).Select(f => f.Replace('\\', '/'))
                    .Where(f => string.IsNullOrEmpty(fileRegex) || Regex.IsMatch(f, fileRegex))
                    .Where(f => string.IsNullOrEmpty(includeRegex) || Regex.IsMatch(f, includeRegex))
                    .OrderBy(f => f, System.StringComparer.Ordinal).ToArray()
                : new string[0];
            Uploads.Add(new Upload { path = path, files = files, waitForExit = waitForExit });
        }
    }
}
