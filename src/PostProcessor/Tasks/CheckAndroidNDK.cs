/*
 * Prepares the NDK setting on every build, but checks that an NDK exists only when the scripting
 * backend is IL2CPP. The bundled-NDK fallback runs first, whatever the backend. The lookup result
 * is not stored in the context, so later tasks fetch the NDK themselves, as BuildSharedLibrary
 * does with GetInstanceOrThrow.
 */
using System.IO;
using UnityEditor.Utils;
using UnityEngine;
using UnityEditorInternal;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class CheckAndroidNDK : IPostProcessorTask
    {
        public string Name
        {
            get { return "Detect Android NDK"; }
        }

        public event ProgressHandler OnProgress;

        public void Execute(PostProcessorContext context)
        {
            AndroidNDKRoot ndkRoot = AndroidNDKRoot.GetInstance();
            ndkRoot.SyncPreferences();

            // As with the JDK, the setting is cleared only in unattended runs whose bundled NDK
            // folder is missing.
            if (!InternalEditorUtility.isHumanControllingUs && ndkRoot.UseEmbedded && !Directory.Exists(ndkRoot.GetRootDirectory()))
            {
                // The NDK was removed from inside the Unity installation (user uninstalled Android module). 
                // We need to auto-disable the checkbox, otherwise build is going to fail always.
                Debug.LogWarning("Android NDK was not installed with Unity at " + ndkRoot.GetRootDirectory() + ", disabling \"Installed with Unity\" checkbox to look for alternative locations.");
                ndkRoot.UseEmbedded = false;
                ndkRoot.SyncPreferences();
            }

            var backend = context.Get<ScriptingImplementation>(Constants.ScriptingBackend);
            // Other backends return here with no progress message and no NDK required.
            if (backend != ScriptingImplementation.IL2CPP)
                return;

            if (OnProgress != null)
                OnProgress(this, "Checking Android NDK...");

            var ndk = AndroidNDKTools.GetInstance();
            if (ndk == null)
                CancelPostProcess.AbortBuild("Android NDK not found", AndroidNDKTools.NdkNotFoundMessage);
        }
    }
}
