/*
 * Builds paths into the playback engine's prebuilt Android variations from two context values. The
 * scripting backend picks the il2cpp or mono folder, and the development flag picks Development or
 * Release inside it. CancelPostProcess ends a build by throwing BuildFailedException.
 */
using UnityEditor.Utils;

namespace UnityEditor.Android.PostProcessor
{
    /// <summary>
    /// Folders of the playback engine's prebuilt variation that matches the context's scripting
    /// backend and development flag.
    /// </summary>
    internal static class TasksCommon
    {
        private static string GetBackendDirectory(PostProcessorContext context)
        {
            // Every backend other than IL2CPP maps to mono. An unset key throws
            // KeyNotFoundException from the context.
            var backend = context.Get<ScriptingImplementation>(Constants.ScriptingBackend) == ScriptingImplementation.IL2CPP ? "il2cpp" : "mono";
            return Paths.Combine(BuildPipeline.GetPlaybackEngineDirectory(BuildTarget.Android, BuildOptions.None), "Variations", backend);
        }

        private static string GetVariationDirectory(PostProcessorContext context)
        {
            // For IL2CPP with DevelopmentPlayer true, GetLibsDirectory gives
            // <engine>/Variations/il2cpp/Development/Libs.
            return Paths.Combine(GetBackendDirectory(context), context.Get<bool>(Constants.DevelopmentPlayer) ? "Development" : "Release");
        }

        public static string GetLibsDirectory(PostProcessorContext context)
        {
            return Paths.Combine(GetVariationDirectory(context), "Libs");
        }

        public static string GetStaticLibsDirectory(PostProcessorContext context)
        {
            return Paths.Combine(GetVariationDirectory(context), "StaticLibs");
        }

        public static string GetSymbolsDirectory(PostProcessorContext context)
        {
            return Paths.Combine(GetVariationDirectory(context), "Symbols");
        }

        /// <summary>
        /// Shared by the development and release variations of a backend.
        /// </summary>
        public static string GetCommonStaticLibsDirectory(PostProcessorContext context)
        {
            return Paths.Combine(GetBackendDirectory(context), "CommonStaticLibs");
        }
    }

    internal static class CancelPostProcess
    {
        public static void AbortBuild(string title, string message)
        {
            // This never returns. The exception text is the title, a colon and the message.
            throw new UnityEditor.Build.BuildFailedException(title + ": " + message);
        }

        public static void AbortBuildPointToConsole(string title, string message)
        {
            // The console hint goes after the message, as in "Gradle: Build failed. See the
            // Console for details."
            AbortBuild(title, message + " See the Console for details.");
        }
    }
}
