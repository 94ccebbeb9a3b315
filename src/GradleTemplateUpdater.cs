/*
 * Rewrites the text of an application-module Gradle template into a library-module one using plain
 * string and regex edits. UpdateToLibraryNeeded detects the application plugin line.
 * UpdateGradleTemplateToLibrary then swaps the plugin, deletes the applicationId placeholder and
 * split macros, inserts consumer ProGuard lines after defaultConfig, and strips the bundle block,
 * with each step taking and returning the whole text.
 */
using System.Text.RegularExpressions;

namespace UnityEditor.Android
{
	class CommandWithNoStdoutInvokationFailure : System.Exception
	{
		public CommandWithNoStdoutInvokationFailure(string message)
			: base(message)
		{ }
	}

	internal class GradleTemplateUpdater
	{
		private const string kApplicationPluginRegex = "apply plugin: ['\"]com.android.application['\"]";
		private const string kBundleRegex = "bundle {";
		private const string kDefaultConfigRegex = "defaultConfig {";

		/// <summary>
		/// Returns true when the application plugin line appears with either single or double
		/// quotes.
		/// </summary>
		internal static bool UpdateToLibraryNeeded(string contents)
		{
			return DetectApplicationPlugin(contents).Success;
		}

		internal static string UpdateGradleTemplateToLibrary(string contents)
		{
			contents = ReplaceApplicationPluginWithLibrary(contents);
			contents = RemoveApplicationId(contents);
			contents = RemoveSplitsMacros(contents);

			contents = InsertProguardData(contents);

			return RemoveBundleCode(contents);
		}

		private static string ReplaceApplicationPluginWithLibrary(string contents)
		{
			Match m = DetectApplicationPlugin(contents);
			// string.Replace swaps every occurrence of the exact matched text, not only the first
			// match.
			if (m.Success)
				return contents.Replace(m.Value, "apply plugin: 'com.android.library'");

			return contents;
		}

		private static Match DetectApplicationPlugin(string contents)
		{
			Regex r = new Regex(kApplicationPluginRegex);

			return r.Match(contents);
		}

		private static string RemoveBundleCode(string contents)
		{
			Regex r = new Regex(kBundleRegex);

			Match m = r.Match(contents);

			if (m.Success)
			{
				// Scanning starts just after the opening brace at depth 1. Example: for "bundle {
				// a { } }" the inner pair returns the depth to 1 and the last '}' reaches 0, so
				// the text from "bundle" through that brace is removed. If the braces never
				// balance, the text comes back unchanged.
				var i = m.Index + m.Length;
				var depth = 1;

				while (i < contents.Length)
				{
					if (contents[i] == '{')
						depth++;
					else if (contents[i] == '}')
						depth--;

					i++;

					if (depth == 0)
					{
						return contents.Remove(m.Index, i - m.Index);
					}
				}
			}

			return contents;
		}

		private static string RemoveApplicationId(string contents)
		{
			// Only this exact placeholder text is removed, so the surrounding whitespace and
			// newline stay.
			string applicationIdLine = "applicationId '**APPLICATIONID**'";
			return contents.Replace(applicationIdLine, "");
		}

		private static string RemoveSplitsMacros(string contents)
		{
			contents = contents.Replace("**SPLITS_VERSION_CODE**", "");
			return    contents.Replace("**SPLITS**", "");
		}

		private static string InsertProguardData(string contents)
		{
			Regex r = new Regex(kDefaultConfigRegex);
			Match m = r.Match(contents);

			if (m.Success)
			{
				var i = m.Index + m.Length;

				// The text is inserted right after the first "defaultConfig {" match, with the
				// **USER_PROGUARD** macro included as-is.
				return contents.Insert(i, "\nconsumerProguardFiles 'proguard-unity.txt'**USER_PROGUARD**");
			}

			return contents;
		}
	}
}
