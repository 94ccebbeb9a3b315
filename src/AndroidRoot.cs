/*
 * Base class for an Android tool location; subclasses supply preference keys, an environment
 * variable name, a default embedded directory and a guess. Two settings are cached lazily from
 * EditorPrefs: whether to use the embedded copy, and a custom directory. GetRootDirectory chooses
 * between them and falls back to the subclass guess. Browse runs the interactive folder selection,
 * and ValidateWithErrorMessage checks a candidate. SyncPreferences drops both caches and reloads
 * them from the current preferences.
 */
using System;
using System.IO;
using UnityEditorInternal;
using UnityEditor.Utils;

namespace UnityEditor.Android
{
    internal abstract class AndroidRoot
    {
        private bool? m_UseEmbedded;
        private string m_CustomDirectory;

        public abstract string Name { get; }
        public abstract string ShortName { get; }
        protected abstract string DirectoryPreferenceKey { get; }
        protected abstract string EnvironmentVarName { get; }
        protected abstract string EmbeddedPreferenceKey { get; }
        protected abstract string GuessDirectory();

        public virtual Version RequiredVersion
        {
            get { return null; }
        }

        protected virtual string BrowseErrorMessageDetails
        {
            get { return null; }
        }

        public bool UseEmbedded
        {
            get
            {
                if (!m_UseEmbedded.HasValue)
                    m_UseEmbedded = EditorPrefs.HasKey(EmbeddedPreferenceKey) ? EditorPrefs.GetBool(EmbeddedPreferenceKey) : true;
                return m_UseEmbedded.Value;
            }
            set
            {
                // Writes to EditorPrefs only when the value changes or was never loaded.
                if (!m_UseEmbedded.HasValue || m_UseEmbedded.Value != value)
                {
                    m_UseEmbedded = value;
                    EditorPrefs.SetBool(EmbeddedPreferenceKey, value);
                }
            }
        }

        public string CustomDirectory
        {
            get
            {
                if (m_CustomDirectory == null)
                    m_CustomDirectory = ReadDirectoryPreference() ?? string.Empty;
                return m_CustomDirectory;
            }
            set
            {
                m_CustomDirectory = value ?? string.Empty;
                WriteDirectoryPreference(m_CustomDirectory);
            }
        }

        public string Browse(string directory)
        {
            // Opening dialogs requires an interactive editor; batch callers get an exception.
            if (!InternalEditorUtility.isHumanControllingUs)
                throw new Exception("Brose should only be called from UI");
            // An invalid start directory is discarded so that a guess can be tried instead.
            if (!Validate(directory))
                directory = string.Empty;
            var guessDirectory = string.IsNullOrEmpty(directory);
            if (guessDirectory)
            {
                var guessed = GuessDirectory();
                if (!string.IsNullOrEmpty(guessed))
                    directory = guessed;
            }
            // Only a freshly guessed directory is offered; if the user answers No, it still serves
            // as the panel's starting folder.
            if (guessDirectory && !string.IsNullOrEmpty(directory))
            {
                var message = "Unity has detected " + Name + " at '" + directory + "'.\n\nDo you want to use this " + ShortName + " directory?";
                if (EditorUtility.DisplayDialog(Name + " detected", message, "Yes", "No"))
                    return directory;
            }
            if (string.IsNullOrEmpty(directory))
            {
                // Last fallback start folder: Program Files on Windows, the home directory
                // elsewhere.
                var programFolder = Utils.IsWindows ? "ProgramFiles" : "HOME";
                var programFolderValue = Environment.GetEnvironmentVariable(programFolder);
                if (!string.IsNullOrEmpty(programFolderValue) && Directory.Exists(programFolderValue))
                    directory = programFolderValue;
            }
            // Repeats until the user picks a valid directory or cancels either the panel or the
            // error dialog, both of which return empty.
            while (true)
            {
                directory = EditorUtility.OpenFolderPanel("Select " + Name + " directory", directory, string.Empty);
                if (string.IsNullOrEmpty(directory))
                    return string.Empty;

                var validationErrorMessage = ValidateWithErrorMessage(directory);
                if (validationErrorMessage == null)
                    return directory;

                // Subclass details, such as the JDK requirement text, are appended to the error.
                if (BrowseErrorMessageDetails != null)
                    validationErrorMessage += "\n\n" + BrowseErrorMessageDetails;

                if (!EditorUtility.DisplayDialog("Invalid " + Name + " directory", validationErrorMessage, "Browse", "Cancel"))
                    return string.Empty;
            }
        }


        internal string GetRootDirectory()
        {
            if (UseEmbedded)
            {
                var embeddedDirectory = GetDefaultDirectory();
                // Embedded mode never falls back to the custom directory or a guess.
                return !string.IsNullOrEmpty(embeddedDirectory) ? embeddedDirectory : string.Empty;
            }
            var directory = CustomDirectory;
            // A guess is computed on every call when no custom directory is stored, and it is not
            // saved.
            return !string.IsNullOrEmpty(directory) ? directory : GuessDirectory();
        }

        internal virtual string GetDefaultDirectory()
        {
            return null;
        }

        public bool Validate(string directory)
        {
            // Only a null message counts as valid.
            return ValidateWithErrorMessage(directory) == null;
        }

        public virtual string ValidateWithErrorMessage(string directory)
        {
            if (string.IsNullOrEmpty(directory))
                return "Invalid " + ShortName + " directory path.";
            if (!Directory.Exists(directory))
                return "Selected " + ShortName + " directory doesn't exist.";
            // Empty, not null, marks that the basic checks passed; the overrides treat it as a cue
            // to continue and return null themselves on success.
            return string.Empty;
        }

        protected string GetEmbeddedDirectory()
        {
            // Three directory levels above the editor application path.
            var unityDir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(EditorApplication.applicationPath)));
            return Paths.ConvertSeparatorsToUnity(Paths.Combine(new[] { unityDir, "External/Android/NonRedistributable" }));
        }

        protected string ReadDirectoryPreference()
        {
            return EditorPrefs.GetString(DirectoryPreferenceKey);
        }

        protected void WriteDirectoryPreference(string directory)
        {
            EditorPrefs.SetString(DirectoryPreferenceKey, directory);
        }

        public void SyncPreferences()
        {
            // Both caches are cleared first so that the property getters below reread EditorPrefs
            // instead of returning cached values.
            m_UseEmbedded = null;
            m_CustomDirectory = null;

            m_UseEmbedded = UseEmbedded;
            m_CustomDirectory = CustomDirectory;
        }

        public void SetEnvironmentVariable(string directory)
        {
            // Affects only the environment of the running editor process.
            Environment.SetEnvironmentVariable(EnvironmentVarName, directory);
        }
    }
}
