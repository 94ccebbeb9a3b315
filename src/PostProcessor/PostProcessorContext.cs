using System.Collections.Generic;

namespace UnityEditor.Android.PostProcessor
{
    /// <summary>
    /// The values the build postprocessor hands to its tasks, and that tasks hand on to each other.
    /// </summary>
    internal class PostProcessorContext
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        /// <summary>
        /// A key that was never set throws KeyNotFoundException.
        /// </summary>
        public T Get<T>(string key)
        {
            return (T)m_Values[key];
        }

        public void Set<T>(string key, T value)
        {
            m_Values[key] = value;
        }
    }

    internal delegate void ProgressHandler(IPostProcessorTask task, string message);

    internal interface IPostProcessorTask
    {
        string Name { get; }
        event ProgressHandler OnProgress;
        void Execute(PostProcessorContext context);
    }

    /// <summary>
    /// The context keys that the postprocessor sets and the tasks read.
    /// </summary>
    internal static class Constants
    {
        public const string StagingArea = "StagingArea";
        public const string StripEngineCode = "StripEngineCode";
        public const string TargetArchitectures = "TargetArchitectures";
        public const string UsedClassRegistry = "UsedClassRegistry";
        public const string BuildTarget = "BuildTarget";
        public const string StaticLibraries = "StaticLibraries";
        public const string DevelopmentPlayer = "DevelopmentPlayer";
        public const string JavaTools = "JavaTools";
        public const string ScriptingBackend = "ScriptingBackend";
        public const string InstallPath = "InstallPath";
        public const string ActivityWithLaunchIntent = "ActivityWithLaunchIntent";
    }
}
