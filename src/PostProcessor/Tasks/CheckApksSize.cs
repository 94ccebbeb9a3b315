/*
 * Warns when the App Bundle at the install path is larger than the size threshold in Android
 * Player Settings. If the user agrees, it uses the bundletool wrappers to build APKs from the
 * bundle and report their minimum and maximum download sizes. Tool failures during that step abort
 * the build with a fixed title and the tool's error text.
 */
using System.IO;
using UnityEditor.Utils;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class CheckApksSize : IPostProcessorTask
    {
        const string k_ErrorTitle = "Checking APKs size failed";

        public string Name
        {
            get { return "Checking APKs size"; }
        }

        public event ProgressHandler OnProgress;

        public void Execute(PostProcessorContext context)
        {
            OnProgress?.Invoke(this, "Checking APKs size");

            var packagePath = context.Get<string>(Constants.InstallPath);
            var fileInfo = new FileInfo(packagePath);
            // The threshold is in megabytes and the file length in bytes, so a setting of 150
            // compares against 157,286,400 bytes. A bundle of exactly that size passes with no
            // prompt.
            if (fileInfo.Length > PlayerSettings.Android.appBundleSizeToValidate*1024*1024)
            {
                if (EditorUtility.DisplayDialog(
                    "App Bundle size warning",
                    $@"Your release App Bundle is bigger than {PlayerSettings.Android.appBundleSizeToValidate} MB.
Do you want to compute the min and max download sizes of APKs generated from your App Bundle?

You can turn off this warning or adjust threshold value in Android Player Settings.",
                    "Compute sizes",
                    "Cancel")
                )
                {
                    // Java and SDK tools are resolved only after the user chooses to compute
                    // sizes, so declining needs neither.
                    var stagingArea = context.Get<string>(Constants.StagingArea);
                    var javaTools = AndroidJavaTools.GetInstanceOrThrow();
                    var sdkTools = AndroidSDKTools.GetInstanceOrThrow();

                    try
                    {
                        OnProgress?.Invoke(this, "Preparing APKs");
                        BundleToolWrapper.BuildApks(javaTools, sdkTools, packagePath, stagingArea);

                        OnProgress?.Invoke(this, "Checking APK sizes");
                        // CheckApksSize works from the staging area that BuildApks has just
                        // filled, so the two calls run in this order. Item1 and Item2 are the low
                        // and high sizes, shown in MB after two divisions by 1024.
                        var sizes = BundleToolWrapper.CheckApksSize(javaTools, stagingArea);
                        var text =
                            $"The download sizes of APKs generated from your App Bundle will be {sizes.Item1 / 1024 / 1024}-{sizes.Item2 / 1024 / 1024} MB";

                        EditorUtility.DisplayDialog(
                            "App Bundle size",
                            text,
                            "OK");
                        UnityEngine.Debug.Log(text);
                    }
                    catch (CommandInvokationFailure e)
                    {
                        CancelPostProcess.AbortBuild(k_ErrorTitle, e.StdErrString());
                    }
                    catch (BundleToolException e)
                    {
                        CancelPostProcess.AbortBuild(k_ErrorTitle, e.Message);
                    }
                }
            }
        }
    }
}
