/*
 * Checks how SDKManager reads the table printed by sdkmanager --list. A shell script at
 * cmdline-tools/latest/bin/sdkmanager under a temporary SDK root prints a fixed table, and the
 * tests query highest, installed and available versions, version lists and install paths for each
 * component. A second script appends a line to a file on every run to count how often the table is
 * fetched. The third test uses the editor install's SDK and ties its highest platform to the icon
 * provider's flags. In each test the SDK root is set before GetInstance.
 */
using System;
using System.IO;
using UnityEditor;
using UnityEditor.Android;
using Xunit;
using Component = UnityEditor.Android.SDKManager.Component;

namespace AndroidExtensions.Tests
{
    public class SdkManagerTests : EditorTestBase
    {
        /// <summary>
        /// Two tables follow one another: installed rows carry a Location column used for install
        /// paths, while available rows do not. Platforms are named platforms;android-N and have a
        /// separate revision column.
        /// </summary>
        const string ListOutput = @"Installed packages:
  Path                   | Version | Description                    | Location
  -------                | ------- | -------                        | -------
  build-tools;29.0.2     | 29.0.2  | Android SDK Build-Tools 29.0.2 | build-tools/29.0.2/
  cmdline-tools;latest   | 4.0     | Android SDK Command-line Tools | cmdline-tools/latest/
  platform-tools         | 31.0.2  | Android SDK Platform-Tools     | platform-tools/
  platforms;android-29   | 5       | Android SDK Platform 29        | platforms/android-29/
  tools                  | 26.1.1  | Android SDK Tools              | tools/

Available Packages:
  Path                   | Version | Description
  -------                | ------- | -------
  build-tools;29.0.2     | 29.0.2  | Android SDK Build-Tools 29.0.2
  build-tools;30.0.3     | 30.0.3  | Android SDK Build-Tools 30.0.3
  build-tools;31.0.0-rc1 | 31.0.0 rc1 | Android SDK Build-Tools 31-rc1
  cmdline-tools;latest   | 5.0     | Android SDK Command-line Tools
  platforms;android-29   | 5       | Android SDK Platform 29
  platforms;android-30   | 3       | Android SDK Platform 30
";

        [Fact]
        public void SdkManagerReadsInstalledAndAvailablePackagesFromTheListTable()
        {
            var sdk = Path.Combine(TempDir, "sdk");
            WriteScript(Path.Combine(sdk, "cmdline-tools", "latest", "bin", "sdkmanager"),
                "[ \"$1\" = --list ] || exit 1\ncat <<'LIST'\n" + ListOutput + "LIST");
            AndroidExternalToolsSettings.sdkRootPath = sdk;
            var manager = SDKManager.GetInstance();

            // A platform version comes from the android-N suffix, not the revision column:
            // android-29 gives 29.0 although its revision is 5.
            Assert.Equal(new Version(29, 0), manager.HighestVersionInstalled(Component.Platform));
            Assert.Equal(new Version(30, 0), manager.HighestVersionAvailable(Component.Platform));
            Assert.Equal(new Version(30, 0, 3), manager.HighestVersionAvailable(Component.BuildTools));
            Assert.Equal(new Version(26, 1, 1), manager.HighestVersionInstalled(Component.Tools));
            Assert.Equal(new Version(31, 0, 2), manager.HighestVersionInstalled(Component.PlatformTools));
            // cmdline-tools;latest has no number in its path, so the Version column is used: 5.0
            // available against 4.0 installed.
            Assert.Equal(new Version(5, 0), manager.HighestVersionAvailable(Component.CmdLineTools));

            Assert.True(manager.IsVersionInstalled(Component.Platform, "29"));
            Assert.False(manager.IsVersionInstalled(Component.Platform, "30"));
            Assert.True(manager.IsVersionAvailable(Component.Platform, "30"));
            // 30.0.3 appears only in the available table, so it is available but not installed.
            Assert.False(manager.IsVersionInstalled(Component.BuildTools, "30.0.3"));
            Assert.True(manager.IsVersionAvailable(Component.BuildTools, "30.0.3"));

            // The release candidate is skipped, so only final versions are listed.
            Assert.Equal(new[] { "29.0.2", "30.0.3" }, manager.ListAvailable(Component.BuildTools));
            Assert.Equal(new[] { "29", "30" }, manager.ListAvailable(Component.Platform));

            // An install path joins the SDK root with the Location column.
            Assert.Equal(Path.Combine(sdk, "build-tools", "29.0.2"), manager.PathForVersionInstalled(Component.BuildTools, "29.0.2"));
            Assert.Equal(Path.Combine(sdk, "platforms", "android-29"), manager.PathForVersionInstalled(Component.Platform, "29"));
            // A version that is only available has no install path.
            Assert.Null(manager.PathForVersionInstalled(Component.BuildTools, "30.0.3"));
        }

        [Fact]
        public void SdkManagerListsOnceWhenNothingIsAvailable()
        {
            var sdk = Path.Combine(TempDir, "sdk");
            var runs = Path.Combine(TempDir, "runs");
            WriteScript(Path.Combine(sdk, "cmdline-tools", "latest", "bin", "sdkmanager"),
                "echo run >> '" + runs + "'\ncat <<'LIST'\n" + ListOutput.Substring(0, ListOutput.IndexOf("Available")) + "LIST");
            AndroidExternalToolsSettings.sdkRootPath = sdk;
            var manager = SDKManager.GetInstance();

            Assert.Equal(new Version(29, 0), manager.HighestVersionInstalled(Component.Platform));
            Assert.True(manager.IsVersionInstalled(Component.Platform, "29"));
            // A single line in the runs file: the list ran once for two queries, even with an
            // empty available table.
            Assert.Single(File.ReadAllLines(runs));
        }

        [Fact]
        public void IconSupportFollowsTheStandInSdksHighestPlatform()
        {
            // No custom SDK root is set, so the editor install's SDK is used; its highest
            // installed platform is 30.
            Assert.Equal(new Version(30, 0), SDKManager.GetInstance().HighestVersionInstalled(Component.Platform));

            // A new provider starts with the default target SDK, which supports both round and
            // adaptive icons.
            var provider = new AndroidPlatformIconProvider();
            Assert.True(provider.targetSDKSupportsRoundIcons);
            Assert.True(provider.targetSDKSupportsAdaptiveIcons);

            PlayerSettings.Android.targetSdkVersion = AndroidSdkVersions.AndroidApiLevel25;
            // UpdateSDKVersion picks up the new target; API level 25 keeps round icons but drops
            // adaptive ones.
            provider.UpdateSDKVersion();
            Assert.True(provider.targetSDKSupportsRoundIcons);
            Assert.False(provider.targetSDKSupportsAdaptiveIcons);
        }
    }
}
