/*
 * Streams a device's logcat output through the adb executable into the deployment-target logging
 * callbacks, and separately captures the minimum SDK, graphics API and architecture requirements
 * from player settings. The logger builds one argument string from the device serial plus
 * caller-supplied logcat flags, launches adb with stdout and stderr redirected, and forwards each
 * non-null line tagged with its stream name. Start must run before Stop. Clear kills any running
 * logcat process, runs a one-shot "logcat -c" erase, and relaunches with the arguments Start
 * saved. The requirements constructor reads PlayerSettings once, encoding GLES as major<<16|minor
 * and Vulkan in a packed major/minor/patch layout.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;
using UnityEditor.DeploymentTargets;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;
using UnityEditor.Modules;
using UnityEditorInternal;
using Version = System.Version;
using Object = UnityEngine.Object;

namespace UnityEditor.Android
{
	// Handles device and monitor logging from the UI
	class AndroidDeploymentTargetLogger : DeploymentTargetLogger
	{
		ADB m_ADB;
		Process m_LogcatProcess;
		string m_DeviceID;
		string m_StartArguments;
		string[] m_LoggerArgs;

		internal AndroidDeploymentTargetLogger(ADB adb, string deviceID, params string[] loggerArgs)
		{
			m_ADB = adb;
			m_DeviceID = deviceID;
			m_LoggerArgs = loggerArgs;
		}

		internal override void Start()
		{
			// Saved so that Clear can relaunch exactly the same logcat command after erasing the
			// log.
			m_StartArguments = BuildLogcatArguments(m_LoggerArgs);
			m_LogcatProcess = StartADB(m_StartArguments);

			// Asynchronous reads keep the redirected pipes draining, and each line reaches the
			// handlers attached in StartADB.
			m_LogcatProcess.BeginOutputReadLine();
			m_LogcatProcess.BeginErrorReadLine();
		}

		internal override void Stop()
		{
			// Assumes Start ran first and Stop has not run since; the process field is otherwise null.
			m_LogcatProcess.Kill();
			m_LogcatProcess.Dispose();
			m_LogcatProcess = null;
		}

		internal override void Clear()
		{
			// Captured before the process is torn down, so the restart decision further down still
			// knows whether logcat had been running.
			bool logcatInstanceWasRunning = m_LogcatProcess != null;

			if (m_LogcatProcess != null)
			{
				m_LogcatProcess.Kill();
				m_LogcatProcess.Dispose();
				m_LogcatProcess = null;
			}

			using Process eraseLog = StartADB(BuildLogcatArguments("-c"));
			// WaitForExit takes milliseconds, so this waits at most 5 ms for the erase before
			// logcat may be restarted.
			eraseLog.WaitForExit(5);
			if (logcatInstanceWasRunning)
			{
				m_LogcatProcess = StartADB(m_StartArguments);
				m_LogcatProcess.BeginOutputReadLine();
				m_LogcatProcess.BeginErrorReadLine();
			}
		}

		/// <summary>
		/// Example: with device "abc" and args "-v","time", the result is " -s abc logcat -v time".
		/// </summary>
		string BuildLogcatArguments(params string[] loggerArgs)
		{
			StringBuilder sb = new StringBuilder();

			// Process using device ID "-s" "logcat"
			sb.AppendFormat(" -s {0} logcat", m_DeviceID);

			// Process all "additional" args provided
			foreach (string arg in loggerArgs)
				sb.AppendFormat(" {0}", arg);

			return sb.ToString();
		}

		Process StartADB(string arguments)
		{
			var logcatProcess = new Process
			{
				StartInfo = { FileName = m_ADB.GetADBPath(), Arguments = arguments, RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true }
			};

			// Handlers are attached before Start, but no lines arrive until the caller calls
			// BeginOutputReadLine or BeginErrorReadLine.
			logcatProcess.OutputDataReceived += OutputDataReceived;
			logcatProcess.ErrorDataReceived += ErrorDataReceived;

			logcatProcess.Start();

			return logcatProcess;
		}

		private void ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			// A null Data marks the end of the stream when the process exits, so nothing is
			// forwarded for it.
			if (e.Data == null)
				return;

			OnLogMessage("stderr", e.Data);
		}

		private void OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (e.Data == null)
				return;

			OnLogMessage("stdout", e.Data);
		}
	}

	[Serializable]
    class AndroidDeploymentTargetRequirements : DeploymentTargetRequirements
    {
		public int minSdkVersion;
		public int glesMinVersion;
		public bool openGLRequireES31AEP;
		public int vulkanMinVersion;

		public AndroidArchitecture targetArchitectures;

		static int GetRequiredGLESVersion(BuildTarget buildTarget)
		{
			// Zero means neither GLES API is listed. The GLES2 check runs second, so when both are
			// listed the minimum drops to 2<<16 (131072) and the ES3.x flags below are not
			// consulted.
			int glesVersion = 0;
			var gfxAPIs = PlayerSettings.GetGraphicsAPIs(buildTarget);
			if (gfxAPIs.Contains(GraphicsDeviceType.OpenGLES3))
				glesVersion = 3 << 16;
			if (gfxAPIs.Contains(GraphicsDeviceType.OpenGLES2))
				glesVersion = 2 << 16;

			// Only a configuration with GLES3 and no GLES2 gets a minor version. Requiring ES3.2
			// gives 196610, and requiring ES3.1 or ES3.1 AEP gives 196609.
			if (glesVersion == (3 << 16))
			{
				if (PlayerSettings.openGLRequireES32)
					glesVersion = (3 << 16) | 2;
				else if (PlayerSettings.openGLRequireES31 || PlayerSettings.openGLRequireES31AEP)
					glesVersion = (3 << 16) | 1;
			}
			return glesVersion;
		}

		static int MakeVulkanVersion(int major, int minor, int patch = 0)
		{
			// Example: 1.0.0 gives 1<<22 = 4194304. The minor version occupies bits 12-21 and the
			// patch the low 12 bits.
			return (major << 22) | (minor << 12) | patch;
		}

		static int GetRequiredVulkanVersion(BuildTarget buildTarget)
		{
			var gfxAPIs = PlayerSettings.GetGraphicsAPIs(buildTarget);
			// Any Vulkan entry in the API list requires 1.0, and zero means there is no Vulkan
			// requirement.
			if (gfxAPIs.Contains(GraphicsDeviceType.Vulkan))
				return MakeVulkanVersion(1, 0);
			else
				return 0;
		}

		public AndroidDeploymentTargetRequirements (BuildTarget buildTarget) : base()
		{
			this.minSdkVersion = (int)PlayerSettings.Android.minSdkVersion;
			this.glesMinVersion = GetRequiredGLESVersion (buildTarget);
			this.openGLRequireES31AEP = PlayerSettings.openGLRequireES31AEP;
			this.vulkanMinVersion = GetRequiredVulkanVersion (buildTarget);
			this.targetArchitectures = PlayerSettings.Android.targetArchitectures;
		}
    }
}
