/*
 * Uploads debug symbols to the Performance Reporting service after an Android build, but only when
 * crash reporting is enabled. Engine symbols from the symbols directory are sent first, and only
 * in source builds of the editor. After that, the staging area's symbols folder is uploaded with
 * one auth token shared by both calls.
 */
using UnityEditor;
using UnityEditor.Utils;
using UnityEditor.CrashReporting;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using UnityEditorInternal;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    class UploadSymbols : IPostProcessorTask
    {
        public string Name { get { return "Performance Reporting Symbol Upload"; } }
        public event ProgressHandler OnProgress = null;

        public void Execute(PostProcessorContext context)
        {
            if (!CrashReportingSettings.enabled)
                return;

            if (OnProgress != null)
                OnProgress(this, "Uploading symbols to Performance Reporting service");

            string authToken = CrashReporting.CrashReporting.GetUsymUploadAuthToken();
            string stagingDir = context.Get<string>(Constants.StagingArea);
            string projectSymbolsDir = Paths.Combine(stagingDir, "symbols");

            if (Unsupported.IsSourceBuild())
            {
                if (OnProgress != null)
                    OnProgress(this, "Uploading developer build symbols to Performance Reporting service");

                string engineSymbolsDir = TasksCommon.GetSymbolsDirectory(context);

                // With engine code stripping on, this extra pattern is libunity.dbg.so$; otherwise
                // it is empty. It is passed alongside the .dbg.so$ pattern.
                string includeEngineRegex =  context.Get<bool>(Constants.StripEngineCode) ? @"libunity\.dbg\.so$" : string.Empty;
                CrashReporting.CrashReporting.UploadSymbolsInPath(authToken, engineSymbolsDir, @"\.dbg\.so$", includeEngineRegex, true);
            }

            if (OnProgress != null)
                OnProgress(this, "Uploading project symbols to Performance Reporting service");


            // Project symbols are uploaded with both patterns empty, and the last argument follows
            // batch mode instead of the fixed true used for engine symbols.
            CrashReporting.CrashReporting.UploadSymbolsInPath(
                authToken,
                projectSymbolsDir,
                string.Empty,
                string.Empty,
                InternalEditorUtility.inBatchMode);
        }
    }
}
