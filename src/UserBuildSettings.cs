/*
 * Keeps the Android symlink-sources flag as text in the editor's per-platform build settings.
 */
using UnityEditor.Modules;

namespace UnityEditor.Android
{
    public static class UserBuildSettings
    {
        private const string kSymlinkSources = "SymlinkSources";

        public static bool symlinkSources
        {
            get
            {
                bool result = false;
                string value = EditorUserBuildSettings.GetPlatformSettings(BuildPipeline.GetBuildTargetName(BuildTarget.Android), kSymlinkSources);
                // A missing or unparseable value reads as false. The setter stores "True" or
                // "False", which TryParse reads back.
                return bool.TryParse(value, out result) && result;
            }
            set
            {
                EditorUserBuildSettings.SetPlatformSettings(BuildPipeline.GetBuildTargetName(BuildTarget.Android), kSymlinkSources, value.ToString());
            }
        }
    }
}
