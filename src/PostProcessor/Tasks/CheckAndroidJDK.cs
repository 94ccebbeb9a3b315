/*
 * Resolves the JDK before the build uses it. It syncs the JDK root preferences and, in unattended
 * runs, turns off a bundled JDK whose folder is missing. It then stores the AndroidJavaTools
 * instance in the context under Constants.JavaTools for later tasks, and calls
 * CancelPostProcess.AbortBuild when none is found.
 */
using System.IO;
using UnityEditor.Utils;
using UnityEngine;
using UnityEditorInternal;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class CheckAndroidJDK : IPostProcessorTask
    {
        public string Name => "Detect Java Development Kit (JDK)";

        public event ProgressHandler OnProgress;

        public void Execute(PostProcessorContext context)
        {
            if (OnProgress != null)
                OnProgress(this, "Checking Java Development Kit (JDK)...");

            AndroidJavaRoot javaRoot = AndroidJavaRoot.GetInstance();
            javaRoot.SyncPreferences();

            // Only unattended runs change the setting; an interactive session keeps the
            // bundled-JDK choice even when its folder is gone.
            if (!InternalEditorUtility.isHumanControllingUs && javaRoot.UseEmbedded && !Directory.Exists(javaRoot.GetRootDirectory()))
            {
                // The JDK was removed from inside the Unity installation (user uninstalled Android module). 
                // We need to auto-disable the checkbox, otherwise build is going to fail always.
                Debug.LogWarning("JDK was not installed with Unity at " + javaRoot.GetRootDirectory() + ", disabling \"Installed with Unity\" checkbox to look for alternative locations.");
                javaRoot.UseEmbedded = false;
                // Re-synced so the cleared flag goes through the same preference sync before the
                // lookup below.
                javaRoot.SyncPreferences();
            }

            AndroidJavaTools javaTools = AndroidJavaTools.GetInstance();
            if (javaTools == null)
            {
                CancelPostProcess.AbortBuild("JDK not found", AndroidJavaTools.JdkNotFoundMessage);
            }
            context.Set<AndroidJavaTools>(Constants.JavaTools, javaTools);
        }
    }
}
