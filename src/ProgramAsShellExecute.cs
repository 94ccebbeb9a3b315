using System.Diagnostics;

namespace UnityEditor.Android
{
	// This class uses Process to execute a program using the shell as we do not have performance concerns
	// doing so. Using Process is a much simpler way of gathering the standard output from a process and allows us to
	// collect the output to a string. It was not clear how to gather output from a process created by ShellExecute().
	internal class ProgramAsShellExecute : UnityEditor.Utils.Program
	{
		/// <summary>
		/// The caller's ProcessStartInfo decides redirection and shell use; this only binds it to
		/// the inherited process and starts it.
		/// </summary>
		public void Start(ProcessStartInfo psi)
		{
			_process.StartInfo = psi;
			_process.Start();
		}
	}
}
