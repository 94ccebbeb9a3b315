/*
 * Writes a Java source for com.unity.instantgame.UnityPlayerActivity into the staging java folder.
 * The file declares an empty class that extends the activity named in the context under
 * ActivityWithLaunchIntent.
 */
using System.IO;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class GenerateIGActivity : IPostProcessorTask
    {
        public string Name
        {
            get { return "Generate instantGame activity"; }
        }

        public event ProgressHandler OnProgress;

        public void Execute(PostProcessorContext context)
        {
            if (OnProgress != null)
                OnProgress(this, "Generating instantGame activity");
            
                string activityFile = "package com.unity.instantgame;\n";
                // The stored value is inserted exactly as written, so a value of a.b.Main yields
                // the declaration class UnityPlayerActivity extends a.b.Main.
                activityFile += "public class UnityPlayerActivity extends " + context.Get<string>(Constants.ActivityWithLaunchIntent) + " {\n";
                activityFile += "}\n";
            var stagingArea = context.Get<string>(Constants.StagingArea);
            // The folder chain java/com/unity/instantgame mirrors the package declaration, and the
            // file is overwritten on each run.
            var packagePath = Path.Combine(stagingArea, "java");
            packagePath = Path.Combine(packagePath, "com");
            packagePath = Path.Combine(packagePath, "unity");
            packagePath = Path.Combine(packagePath, "instantgame");
            if (!Directory.Exists(packagePath))
                                System.IO.Directory.CreateDirectory(packagePath);

            File.WriteAllText(Path.Combine(packagePath, "UnityPlayerActivity.java"), activityFile);
        }        
    }
}
