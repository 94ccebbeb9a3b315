/*
 * Builds the exported Visual Studio Android solution with MSBuild and copies the resulting APK
 * into the staging area as Package.apk. Execute picks one Visual Studio platform from the target
 * architectures and runs MSBuild through RunAndWait. A non-zero exit code becomes an exception
 * that carries the captured output. On success, the APK is copied from the configuration's output
 * folder.
 */
using UnityEditor.Utils;
using System;
using System.Collections.Generic;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class BuildVisualStudioProject : IPostProcessorTask
    {
        public string Name
        {
            get { return "Building Visual Studio project"; }
        }

        public event ProgressHandler OnProgress;

        public void Execute(PostProcessorContext context)
        {
            if (OnProgress != null)
                OnProgress(this, "Building");

            var exportPath = Utils.GetProjectExportTempPath(AndroidBuildSystem.VisualStudio);
            var androidSdkTools = context.Get<VisualStudioAndroidSDKTools>("SDKTools");
            string fileName = androidSdkTools.GetMSBuildFilePath();
            string configuration = context.Get<bool>(Constants.DevelopmentPlayer) ? "Debug" : "Release";
            string platform = "";

            var architecture = context.Get<AndroidArchitecture>(Constants.TargetArchitectures);

            // Only the first device type whose bit is in the mask is used, so selecting several
            // architectures still builds a single platform. If nothing matches, platform stays
            // empty and the check below throws.
            foreach (var device in AndroidDevice.DeviceTypes)
            {
                if ((architecture & device.TargetArchitecture) != 0x0)
                {
                    platform = device.VisualStudioPlatform;
                    break;
                }
            }
            if (String.IsNullOrEmpty(platform))
            {
                throw new NotSupportedException(String.Format("Platform {0} is not supported.", architecture));
            }

            // SolutionDir ends in a doubled backslash before its closing quote. Under Windows
            // command-line quoting, this keeps the quote from being read as escaped, so the value
            // ends in one backslash.
            string arguments = string.Format(
                "\"{0}\\{1}.sln\" /nologo /maxcpucount /p:Configuration={2} /p:Platform={3} /p:SolutionDir=\"{4}\\\\\" /t:Build /clp:Verbosity=minimal",
                exportPath, PlayerSettings.productName, configuration, platform, exportPath.Replace("\\", "\\\\")
            );

            Console.WriteLine(" " + fileName + " " + arguments);
            string msBuildOutput;
            int exitCode = RunAndWait(fileName, arguments, out msBuildOutput);

            if (exitCode != 0)
            {
                msBuildOutput = String.Format(
                    "Failed to build Visual Studio project using arguments '{0} {1}'.\nOutput:{2}\n",
                    fileName, arguments, msBuildOutput
                );
                throw new Exception(msBuildOutput);
            }

            // The APK is expected at <export>/<product>/<platform>/<configuration>/<product>.apk.
            // File.Copy does not overwrite, so it throws if Package.apk already exists in staging.
            string apkFile = Paths.Combine(exportPath, PlayerSettings.productName, platform, configuration, PlayerSettings.productName + ".apk");
            string stagingArea = context.Get<string>(Constants.StagingArea);
            System.IO.File.Copy(apkFile, Paths.Combine(stagingArea, "Package.apk"));
        }

        /// <summary>
        /// Starts the process with no window and with stdout redirected, waits until it exits, then
        /// returns the exit code and the captured stdout. Extra variables are added to the
        /// inherited environment, and the Add call throws if a key is already there.
        /// </summary>
        public static int RunAndWait(string fileName, string arguments, out string result, IDictionary<string, string> environmentVariables = null)
        {
            var info = new System.Diagnostics.ProcessStartInfo(fileName, arguments)
            {
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            if (environmentVariables != null)
            {
                foreach (var env in environmentVariables)
                {
                    info.EnvironmentVariables.Add(env.Key, env.Value);
                }
            }

            using (var p = new Program(info))
            {
                p.Start();
                p.WaitForExit();
                result = p.GetStandardOutputAsString();
                return p.ExitCode;
            }
        }
    }
}
