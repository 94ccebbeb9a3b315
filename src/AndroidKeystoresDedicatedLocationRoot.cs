/*
 * Holds the directory where keystores are kept, as a singleton whose value is cached in memory and
 * persisted in EditorPrefs under a key supplied by PlayerSettings. The user's home directory
 * serves as the default whenever nothing is stored or null is assigned.
 */
using UnityEditorInternal;
using UnityEditor.Utils;

namespace UnityEditor.Android
{
    internal class AndroidKeystoresDedicatedLocationRoot
    {
        private static AndroidKeystoresDedicatedLocationRoot s_Instance;
        private string m_Path;

        private string DefaultLocation
        {
            get { return Utils.HomeDirectory; }
        }

        public string Name
        {
            get { return "Keystores Dedicated Location"; }
        }

        protected string DirectoryPreferenceKey
        {
            get { return PlayerSettings.Android.GetAndroidKeystoresDedicatedLocationKey(); }
        }

        public static AndroidKeystoresDedicatedLocationRoot GetInstance()
        {
            return s_Instance ?? (s_Instance = new AndroidKeystoresDedicatedLocationRoot());
        }

        private AndroidKeystoresDedicatedLocationRoot() {}

        public string Path
        {
            get
            {
                // Loaded from preferences on first read only; later reads use the cached value.
                if (m_Path == null)
                    m_Path = ReadDirectoryPreference() ?? DefaultLocation;
                return m_Path;
            }
            set
            {
                // The cached value keeps the caller's separators, while the stored preference is
                // converted to Unity separators.
                m_Path = value ?? DefaultLocation;
                WriteDirectoryPreference(m_Path);
            }
        }

        public string Browse(string directory)
        {
            if (string.IsNullOrEmpty(directory))
                directory = DefaultLocation;
            // Without a human at the controls no panel is shown, and the starting directory is
            // returned as is.
            if (!InternalEditorUtility.isHumanControllingUs)
                return directory;

            directory = EditorUtility.OpenFolderPanel("Select " + Name + " directory", directory, string.Empty);
            // Cancelling the panel yields an empty string.
            return string.IsNullOrEmpty(directory) ? string.Empty : directory;
        }

        public string GetDefaultDirectory()
        {
            return DefaultLocation;
        }

        public string ReadDirectoryPreference()
        {
            // The default argument makes a missing key return the home directory.
            return EditorPrefs.GetString(DirectoryPreferenceKey, DefaultLocation);
        }

        public void WriteDirectoryPreference(string directory)
        {
            EditorPrefs.SetString(DirectoryPreferenceKey, Paths.ConvertSeparatorsToUnity(directory));
        }

        public void Reset()
        {
            EditorPrefs.SetString(DirectoryPreferenceKey, DefaultLocation);
        }
    }
}
