/*
 * Drives the bundletool jar through Java to turn a built app bundle into an .apks set, install
 * that set on a device via adb, and read its total size. The three operations share one fixed
 * "bundle.apks" file in the staging area. BuildApks produces it and does nothing if it already
 * exists, while InstallApks and CheckApksSize require it and throw BundleToolException when it is
 * missing. The jar path is found by a wildcard search in the Android build tools directory on
 * first use and kept in a static field for every later call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEditor.Utils;
using Paths = UnityEditor.Utils.Paths;

namespace UnityEditor.Android
{
	internal class BundleToolWrapper
	{
		/// <summary>
		/// Null until bundleToolJar is first read. After a successful lookup it is never reset, so
		/// later calls reuse that path.
		/// </summary>
		private static string bundleToolJarPath = null;

		static string apksPath(string stagingArea)
		{
			return Paths.Combine(stagingArea, "bundle.apks");
		}

		static string bundleToolJar
		{
			get
			{
				if (bundleToolJarPath == null)
				{
					var installPath = BuildPipeline.GetBuildToolsDirectory(BuildTarget.Android);
					// The wildcard matches any version-suffixed jar. When several match, the first
					// one returned by AndroidFileLocator.Find is used.
					bundleToolJarPath = AndroidFileLocator.Find(Path.Combine(installPath, "bundletool-all*.jar")).FirstOrDefault();
					if (bundleToolJarPath == null)
						throw new BundleToolException("BundleTool install not valid");
				}

				return bundleToolJarPath;
			}
		}

		public static string BuildApks(AndroidJavaTools javaTools, AndroidSDKTools sdkTools,
		                               string installPath,
		                               string stagingArea,
		                               Action<string> progress = null)
		{
			string apks = apksPath(stagingArea);

			// We have already built the AAB and can avoid a second run of the bundletool.
			// Note that we need to run the build again if the apks file get removed by the user.
			if (File.Exists(apks))
			{
				// The existing file is reused, and the empty string stands in for bundletool
				// output because none was produced this time.
				return "";
			}

			string ks, ks_pass, ks_key_alias, ks_key_pass;
			try
			{
				Utils.GetSigningInfo(javaTools, sdkTools, out ks, out ks_pass, out ks_key_alias, out ks_key_pass);
			}
			catch (Exception e)
			{
				// Any failure while collecting keystore details is rethrown as
				// BundleToolException, keeping only the original message text.
				throw new BundleToolException("Problem with signing APKs file: " + e.Message);
			}

			// We need to pass the password file as arguments to Java.
			// Write them to files.
			var passFile = Path.Combine(stagingArea, "keystore.pass");
			var aliasPass = Path.Combine(stagingArea, "keyalias.pass");
			// The passwords reach bundletool through the "file:" form of --ks-pass and --key-pass
			// rather than as literal command-line values.
			File.WriteAllText(passFile, ks_pass);
			File.WriteAllText(aliasPass, ks_key_pass);

			var arguments =
  			 string.Format("-jar \"{0}\" build-apks --bundle=\"{1}\" --output=\"{2}\" --ks=\"{3}\" --ks-pass=file:\"{4}\" --ks-key-alias=\"{5}\" --key-pass=file:\"{6}\" --local-testing",
			                bundleToolJar, installPath, apks, ks, passFile, ks_key_alias, aliasPass);

			string ret;
			try
			{
				// The finally block deletes both password files whether RunJava returns normally
				// or throws.
				ret = javaTools.RunJava(arguments, "", progress, "BundleTool build apks failed. ");
			}
			finally
			{
				// Remove the files with passwords.
				File.Delete(passFile);
				File.Delete(aliasPass);
			}

			return ret;
		}

		public static string InstallApks(AndroidJavaTools javaTools, ADB adb, string stagingArea,
		                                 AndroidDevice device,
		                                 Action<string> progress = null)
		{
			string apks = apksPath(stagingArea);

			if (!File.Exists(apks))
				throw new BundleToolException("Can't find APKs to install " + apks);
			// This is checked up front because bundletool is handed the adb path explicitly
			// through --adb.
			if (!adb.IsADBAvailable())
				throw new BundleToolException("Unable locate adb.exe");

			var arguments = string.Format("-jar \"{0}\" install-apks --apks=\"{1}\" --device-id=\"{2}\" --adb=\"{3}\"",
			                              bundleToolJar, apks, device.Id, adb.GetADBPath());

			return javaTools.RunJava(arguments, "", progress, "BundleTool install apks failed. ");
		}

		public static Tuple<int, int> CheckApksSize(AndroidJavaTools javaTools, string stagingArea,
		                                   Action<string> progress = null)
		{
			string apks = apksPath(stagingArea);

			if (!File.Exists(apks))
				throw new BundleToolException("Can't find APKs to check size " + apks);

			var arguments = string.Format("-jar \"{0}\" get-size total --apks=\"{1}\"", bundleToolJar, apks);

			var output = javaTools.RunJava(arguments, "", progress, "BundleTool get apks size failed. ");

			// MIN,MAX            10702763,10727105
			Regex r = new Regex(@"MIN,MAX\s+(\d+),(\d+)", RegexOptions.Multiline);

			// Example: the output line "MIN,MAX            10702763,10727105" yields the pair
			// (10702763, 10727105).
			Match m = r.Match(output);
			if (!m.Success)
			{
				throw new BundleToolException("Can't parse get-size result");
			}

			// Convert.ToInt32 throws OverflowException for any size above int.MaxValue.
			return new Tuple<int, int>(Convert.ToInt32(m.Groups[1].Value), Convert.ToInt32(m.Groups[2].Value));
		}
	}
}
