/*
 * Caches the Android SDK components that sdkmanager reports as installed or available, and answers
 * version and path queries from that cache. The components are platforms, build tools, tools,
 * platform-tools and command-line tools. A singleton remembers the SDK root it was built for and
 * clears both lists when the AndroidSDKTools root changes. Each public query first calls
 * UpdatePackagesList, which under a lock fills the lists once by parsing the pipe-separated
 * listing; later calls reuse them until Reset or InvalidateCache empties them. Versions are held
 * as System.Version, with platform API levels stored as major.0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UnityEditor.Utils;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UnityEditor.Android
{
	/// <summary>
	/// Equality uses Version.Equals, so 30.0 and 30.0.0 differ. List.Contains in IsVersionInstalled
	/// and IsVersionAvailable relies on this comparison.
	/// </summary>
	internal struct ComponentRecord : IEquatable<ComponentRecord>
	{
		public SDKManager.Component component
		{
			get;set;
		}

		public Version version
		{
			get;set;
		}

		public bool Equals(ComponentRecord other)
		{
			return component.Equals(other.component) && version.Equals(other.version);
		}
	}

	internal class SDKManager
	{
		private static SDKManager s_Instance;

		private string m_SDKRootDir;

		public enum Component
		{
			Platform,
			BuildTools,
			PlatformTools,
			Tools,
			CmdLineTools
		}

		/// <summary>
		/// Held only while UpdatePackagesList checks and refills the lists.
		/// </summary>
		private readonly object m_UpdateListLock;
		private List<ComponentRecord> m_InstalledComponents = new List<ComponentRecord>();
		private List<ComponentRecord> m_AvailableComponents = new List<ComponentRecord>();

		private SDKManager()
		{
			m_UpdateListLock = new object();
			Reset();
		}

		private void Reset()
		{
			AndroidSDKTools sdktools = AndroidSDKTools.GetInstance();
			m_SDKRootDir = sdktools == null ? null : sdktools.SDKRootDir;

			// Called only for its side effect; the returned instance is not kept.
			AndroidJavaTools.GetInstance();

			m_AvailableComponents.Clear();
			m_InstalledComponents.Clear();
		}

		public static SDKManager GetInstance()
		{
			// Returning the existing instance still rechecks the SDK root, so a changed or missing
			// SDK clears the cached lists before they are used.
			if (s_Instance != null)
			{
				AndroidSDKTools sdktools = AndroidSDKTools.GetInstance();
				if (sdktools == null || s_Instance.m_SDKRootDir != sdktools.SDKRootDir)
					s_Instance.Reset();
				return s_Instance;
			}
			return s_Instance = new SDKManager();
		}

		private enum SearchType
		{
			Installed,
			Available
		}

		private void UpdatePackagesList()
		{
			lock (m_UpdateListLock)
			{
				AndroidSDKTools sdktools = AndroidSDKTools.GetInstance();
				// When no SDK tools exist, Reset leaves m_SDKRootDir null, and the early return
				// below keeps both lists empty.
				if (sdktools == null || !string.Equals(m_SDKRootDir, sdktools.SDKRootDir))
					Reset();

				// Already populated
				if (m_AvailableComponents.Count > 0 ||
				    m_InstalledComponents.Count > 0)
					return;

				// Can't be populated: no SDK root
				if (m_SDKRootDir == null)
					return;

				// Splitting on both '\n' and '\r' turns CRLF output into empty entries. The
				// column-count check in ParseSDKManagerOutput then discards them.
				var output = sdktools.ListComponentsVersions();
				ParseSDKManagerOutput(output.Split(new [] { '\n', '\r' }));
			}
		}

		private void AddVersionToList(SearchType searchType, Component component, Version version)
		{
			if (searchType == SearchType.Available)
				m_AvailableComponents.Add(new ComponentRecord { component = component, version = version });
			else if (searchType == SearchType.Installed)
				m_InstalledComponents.Add(new ComponentRecord { component = component, version = version });
		}

		private Version CreateVersion(string versionString, Component component, bool logWarning = true)
		{
			// Platform strings are API levels, so "30" becomes 30.0. A non-numeric value matched
			// by \w+ makes Convert.ToInt32 throw and lands in the catch.
			try
			{
				// Special case for platform
				if (component == Component.Platform)
					return new Version(Convert.ToInt32(versionString), 0);

				return new Version(versionString);
			}
			catch (Exception e)
			{
				var type = "";
				switch (component)
				{
					case Component.Platform: type = "Platform "; break;
					case Component.BuildTools: type = "Build Tools "; break;
					case Component.PlatformTools: type = "Platform Tools "; break;
					case Component.Tools: type = "Tools "; break;
					case Component.CmdLineTools: type = "Commandline Tools "; break;
					default:
						break;
				}
				if (logWarning)
					Debug.LogWarningFormat(
						$"Failed to extract Android SDK {type}version from string '{versionString}', " +
						 Environment.NewLine + e.Message);

				// On failure 0.0 is returned, and ParseSDKManagerOutput still adds that record to
				// its list.
				return new Version(0, 0);
			}
		}

		private static readonly Regex s_PlatformsRegex = new Regex(@"platforms;android-(?<version>\w+)\b");
		/// <summary>
		/// A build-tools entry with an "-rcN" suffix matches this pattern, but the parser skips it,
		/// so release candidates never enter either list.
		/// </summary>
		private static readonly Regex s_BuildToolsRegex = new Regex(@"build-tools;(?<version>\d+\.\d+\.\d+)(?<extendedVersion>-rc\d)?\b");
		private static readonly Regex s_VersionRegex = new Regex(@"(?<version>\d+\.\d+(?:\.\d+)?)\b");

		private void ParseSDKManagerOutput(string[] packageList)
		{
			if (packageList == null)
				return;

			for (var l = 0; l < packageList.Length; l++)
			{
				// Example: "platforms;android-30 | 3 | Android SDK Platform 30" has three columns
				// and counts as available; the same line with a location column counts as
				// installed.
				var split = packageList[l].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

				// available packages are listed with three columns, installed ones with four
				var searchType = split.Length == 3 ? SearchType.Available : SearchType.Installed;

				// number of columns depends on available or installed due to available not having a location column.
				var columnCount = searchType == SearchType.Available ? 3 : 4;

				// filter out non-valid data: 
				// "----------|-------|-------------|-------" header separator
				// "Path        | Version | Description | Location" header
				// 2nd column has to contain at least a digit
				var digitcheck = new Regex(@"\d+\b"); // trailing b is for word bourndary
				// Because columnCount is derived from split.Length, the count test drops any line
				// without three or four columns. && binds tighter than ||, so a line is also
				// dropped when its second column contains no digit run.
				if (split.Length >= 2 && !digitcheck.IsMatch(split[1]) || split.Length != columnCount)
				{
					// Rejected lines are also set to null in the caller's array, not just skipped.
					packageList[l] = null;
					continue;
				}

				Match match = null; // used multiple times

				// parse
				match = s_PlatformsRegex.Match(split[0]);
				if (match != null && match.Success)
				{
					var platformVersionString = match.Groups["version"].Value;
					// Warnings for unparseable platform versions are logged only for installed
					// entries.
					var checkExceptions = searchType == SearchType.Installed;
					AddVersionToList(searchType, Component.Platform,
					                 CreateVersion(platformVersionString, Component.Platform, checkExceptions));
					continue;
				}

				match = s_BuildToolsRegex.Match(split[0]);
				if (match != null && match.Success)
				{
					// Only plain three-part versions such as "30.0.3" are recorded.
					if (!match.Groups["extendedVersion"].Success)
						AddVersionToList(searchType, Component.BuildTools, new Version(match.Groups["version"].Value));
					continue;
				}

				// tools
				// 	26.0.2
				if (split[0].Trim().StartsWith("tools"))
				{
					// Any line whose path starts with "tools" lands here. If its version column
					// does not match, the line falls through to the later checks.
					match = s_VersionRegex.Match(split[1]);
					if (match != null && match.Success)
					{
						AddVersionToList(searchType, Component.Tools, new Version(match.Groups["version"].Value));
						continue;
					}
				}

				// command line tools
				if (split[0].Trim().Equals("cmdline-tools;latest"))
				{
					// Only the "latest" channel of command-line tools is recognised.
					match = s_VersionRegex.Match(split[1]);
					if (match != null && match.Success)
					{
						AddVersionToList(searchType, Component.CmdLineTools, new Version(match.Groups["version"].Value));
						continue;
					}
				}


				// platform-tools
				// platform-tools             | 32.0.0     | Android SDK Platform-Tools 32      | platform-tools/
				if (split[0].Trim().StartsWith("platform-tools"))
				{
					match = s_VersionRegex.Match(split[1]);
					if (match != null && match.Success)
					{
						AddVersionToList(searchType, Component.PlatformTools, new Version(match.Groups["version"].Value));
						continue;
					}
				}
			}
		}

		/// <summary>
		/// Matching compares parsed versions, but the path is built from the caller's string
		/// unchanged. For example, BuildTools with "30.0.3" gives &lt;root&gt;/build-tools/30.0.3.
		/// Null is returned when no installed record matches.
		/// </summary>
		public string PathForVersionInstalled(Component type, string version)
		{
			UpdatePackagesList();

			var lookupVersion = CreateVersion(version, type);

			foreach (var installedCompRecord in m_InstalledComponents)
			{
				if (installedCompRecord.component != type)
					continue;
				if (installedCompRecord.version.CompareTo(lookupVersion) != 0)
					continue;

				// The Tools, CmdLineTools and PlatformTools paths ignore the version and point at
				// fixed folders.
				switch (type) {
					case Component.BuildTools:
						return Paths.Combine(m_SDKRootDir, "build-tools", version);
					case Component.Platform:
						return Paths.Combine(m_SDKRootDir, "platforms", "android-" + version);
					case Component.Tools:
						return Path.Combine(m_SDKRootDir, "tools");
					case Component.CmdLineTools:
						return Paths.Combine(m_SDKRootDir, "cmdline-tools", "latest");
					case Component.PlatformTools:
						return Path.Combine(m_SDKRootDir, "platform-tools");
				}
			}

			return null;
		}

		// Don't use the m_*Components lists directly, because they can contain multiple versions of the same tool (depending on
		// what the sdkmanager tells us). The lists aren't filtered in any way either.
		private Version FindHighestVersion(SearchType type, Component tool)
		{
			// new Version() is 0.0, so when no record matches, the result is 0.0 rather than null.
			var highestVersion = new Version();
			var lookupList = type == SearchType.Available ? m_AvailableComponents : m_InstalledComponents;

			if (lookupList == null)
				return highestVersion;

			foreach (var compRecord in lookupList)
			{
				if (compRecord.component != tool)
					continue;

				if (compRecord.version.CompareTo(highestVersion) > 0)
					highestVersion = compRecord.version;
			}

			return highestVersion;
		}

		// Returns all of the installed versions of a certain type ordered by their order of appearance
		private IEnumerable<string> ListInstalled(Component type)
		{
			UpdatePackagesList();
			var result = new List<string>();
			foreach (var compRecord in m_InstalledComponents)
			{
				// Platforms are reported by API level only, so 30.0 is listed as "30".
				if (compRecord.component == type)
					result.Add(type == Component.Platform ? compRecord.version.Major.ToString() : compRecord.version.ToString());
			}
			return result;
		}

		public IEnumerable<string> ListAvailable(Component type)
		{
			UpdatePackagesList();
			var result = new List<string>();
			foreach (var compRecord in m_AvailableComponents)
			{
				if (compRecord.component == type)
					result.Add(type == Component.Platform ? compRecord.version.Major.ToString() : compRecord.version.ToString());
			}

			return result;
		}

		public Version HighestVersionInstalled(Component tool)
		{
			UpdatePackagesList();
			return FindHighestVersion(SearchType.Installed, tool);
		}

		public Version HighestVersionAvailable(Component tool)
		{
			UpdatePackagesList();
			return FindHighestVersion(SearchType.Available, tool);
		}

		public bool IsVersionInstalled(Component type, string version)
		{
			UpdatePackagesList();
			// "30.0.3" matches an entry parsed as 30.0.3, but "30.0" does not, because the Equals
			// check compares every version field.
			return m_InstalledComponents.Contains(new ComponentRecord {component=type, version=CreateVersion(version, type) });
		}

		public bool IsVersionAvailable(Component type, string version)
		{
			UpdatePackagesList();
			return m_AvailableComponents.Contains(new ComponentRecord {component=type, version=CreateVersion(version, type)});
		}

		/// <summary>
		/// Emptying both lists makes the next query run the sdkmanager listing again. If sdkRoot
		/// differs from the current AndroidSDKTools root, that query resets to the tools' root
		/// anyway.
		/// </summary>
		public void InvalidateCache(string sdkRoot = null)
		{
			m_AvailableComponents.Clear();
			m_InstalledComponents.Clear();
			m_SDKRootDir = sdkRoot;
		}
	}
}
