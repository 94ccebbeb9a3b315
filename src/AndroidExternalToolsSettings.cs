/*
 * Exposes Android tool locations and build-tool options as static properties that forward to
 * per-tool singletons and other static settings. The four root-path setters share
 * SetAndroidRootPath, so an empty value switches that tool back to its embedded copy and any other
 * value must pass the tool's validation first. The keystore location setter also rewrites the
 * keystore name when the current keystore sat under the old or the new location.
 */
using System;
using System.IO;
using UnityEditor.Utils;
using UnityEngine;

namespace UnityEditor.Android
{
    public static class AndroidExternalToolsSettings
    {
        public static string ndkRootPath
        {
            get { return AndroidNDKRoot.GetInstance().GetRootDirectory(); }
            set { SetAndroidRootPath(AndroidNDKRoot.GetInstance(), value); }
        }

        public static string sdkRootPath
        {
            get { return AndroidSDKRoot.GetInstance().GetRootDirectory(); }
            set { SetAndroidRootPath(AndroidSDKRoot.GetInstance(), value); }
        }

        public static string jdkRootPath
        {
            get { return AndroidJavaRoot.GetInstance().GetRootDirectory(); }
            set { SetAndroidRootPath(AndroidJavaRoot.GetInstance(), value); }
        }

        public static string gradlePath
        {
            get { return AndroidGradleRoot.GetInstance().GetRootDirectory(); }
            set { SetAndroidRootPath(AndroidGradleRoot.GetInstance(), value); }
        }

        public static string keystoresDedicatedLocation
        {
            get { return AndroidKeystoresDedicatedLocationRoot.GetInstance().Path; }
            set
            {
                // A path that does not exist is ignored without error and leaves the setting
                // unchanged.
                if (Directory.Exists(value))
                {
                    // Both previous values are read before the new path is stored, because
                    // afterwards the singleton only reports the new directory.
                    var previousKeystorePath = PlayerSettings.Android.GetAndroidKeystoreFullPath();
                    var previousKeystoreDirectory = AndroidKeystoresDedicatedLocationRoot.GetInstance().Path;
                    AndroidKeystoresDedicatedLocationRoot.GetInstance().Path = value;
                    // Prefix match: for example, old location /keys and keystore
                    // /keys/app.keystore qualify, so the full path captured beforehand is written
                    // back as keystoreName.
                    if (previousKeystorePath.StartsWith(previousKeystoreDirectory)
                        || previousKeystorePath.StartsWith(Paths.ConvertSeparatorsToUnity(value)))
                    {
                        PlayerSettings.Android.keystoreName = previousKeystorePath;
                    }
                }
            }
        }
        public static int maxJvmHeapSize
        {
            get { return AndroidJavaTools.PreferredHeapSizeForJVM; }
            set { AndroidJavaTools.PreferredHeapSizeForJVM = value; }
        }

        public static bool stopGradleDaemonsOnExit
        {
            get { return GradleWrapper.StopDaemonsOnExit; }
            set { GradleWrapper.StopDaemonsOnExit = value; }
        }

        private static void SetAndroidRootPath(AndroidRoot root, string path)
        {
            // Null or empty means fall back to the embedded tool; the stored custom directory is
            // left untouched.
            if (string.IsNullOrEmpty(path))
            {
                Debug.Log("Switching " + root.Name + " to use embedded path.");
                root.UseEmbedded = true;
            }
            else
            {
                // Validation runs before anything changes, so a rejected path throws and leaves
                // both settings as they were.
                if (root.Validate(path))
                {
                    root.UseEmbedded = false;
                    root.CustomDirectory = path;
                }
                else
                    throw new Exception("Provided path \"" + path + "\" is not valid " + root.Name + " path.");
            }
        }
    }
}
