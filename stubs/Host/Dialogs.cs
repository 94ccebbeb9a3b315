// Stands in for the host editor: dialogs, folder panels and progress bars. Answers come from
// queues that the driver fills; with none queued a dialog answers its OK button and a panel "".
using System.Collections.Generic;

namespace UnityEditor
{
    public static class EditorUtility
    {
        public struct ShownDialog
        {
            public string title, message, ok, cancel;
            public bool answer;
        }

        /// <summary>Answers of the next dialogs (true = OK button).</summary>
        public static readonly Queue<bool> DialogAnswers = new Queue<bool>();
        /// <summary>Folders chosen in the next folder panels.</summary>
        public static readonly Queue<string> FolderPanelAnswers = new Queue<string>();
        public static readonly List<ShownDialog> ShownDialogs = new List<ShownDialog>();
        /// <summary>"title: info" of each progress bar shown.</summary>
        public static readonly List<string> ProgressBarTexts = new List<string>();
        public static bool progressBarVisible { get; private set; }

        public static void Reset()
        {
            DialogAnswers.Clear();
            FolderPanelAnswers.Clear();
            ShownDialogs.Clear();
            ProgressBarTexts.Clear();
            progressBarVisible = false;
        }

        public static bool DisplayDialog(string title, string message, string ok) => DisplayDialog(title, message, ok, "");

        public static bool DisplayDialog(string title, string message, string ok, string cancel)
        {
            var answer = DialogAnswers.Count > 0 ? DialogAnswers.Dequeue() : true;
            ShownDialogs.Add(new ShownDialog { title = title, message = message, ok = ok, cancel = cancel, answer = answer });
            return answer;
        }

        public static string OpenFolderPanel(string title, string folder, string defaultName) =>
            FolderPanelAnswers.Count > 0 ? FolderPanelAnswers.Dequeue() : "";

        public static void DisplayProgressBar(string title, string info, float progress)
        {
            ProgressBarTexts.Add(title + ": " + info);
            progressBarVisible = true;
        }

        public static void ClearProgressBar() => progressBarVisible = false;
    }
}
