/*
 * Runs an external tool as a child process and turns a non-zero exit into a
 * CommandInvokationFailure that holds the command line, exit code and both output streams. The
 * string overload builds a windowless ProcessStartInfo and hands it to the polling Run, which
 * either throws or returns the combined output.
 */
using System;
using System.Diagnostics;
using UnityEditor.Utils;

namespace UnityEditor.Android
{
    /// <summary>
    /// Thrown when a tool exits with a non-zero code. Keeps the command and both output streams.
    /// </summary>
    internal class CommandInvokationFailure : Exception
    {
        public readonly string HighLevelMessage;
        public readonly string CommandLine;
        public readonly int ExitCode;
        public readonly string[] StdOut;
        public readonly string[] StdErr;

        /// <summary>
        /// The message holds the high-level text, the command line and every standard-error line,
        /// each on its own line. Standard output is kept only in StdOut.
        /// </summary>
        public CommandInvokationFailure(string message, string commandLine, int exitCode, string[] stdOut, string[] stdErr)
            : base(message + Environment.NewLine + commandLine + Environment.NewLine + string.Join(Environment.NewLine, stdErr))
        {
            HighLevelMessage = message;
            CommandLine = commandLine;
            ExitCode = exitCode;
            StdOut = stdOut;
            StdErr = stdErr;
        }

        public string StdErrString()
        {
            return string.Join(Environment.NewLine, StdErr);
        }
    }

    internal static class Command
    {
        public delegate void WaitingForProcessToExit(Program program);

        /// <summary>
        /// Runs the process to its end and returns standard output followed by standard error.
        /// The delegate is called while the process runs.
        /// </summary>
        public static string Run(ProcessStartInfo psi, WaitingForProcessToExit waitingForProcessToExit, string errorMsg)
        {
            using (var program = new Program(psi))
            {
                program.Start();
                // Waits in 100 ms steps and calls the delegate after each step that ends with the
                // process still running. A null delegate is skipped.
                while (!program.WaitForExit(100))
                    waitingForProcessToExit?.Invoke(program);
                program.WaitForExit();

                if (program.ExitCode != 0)
                    throw new CommandInvokationFailure(errorMsg, psi.FileName + " " + psi.Arguments, program.ExitCode,
                        program.GetStandardOutput(), program.GetErrorOutput());

                // This line is reached only on exit code 0. The two outputs are joined with no
                // separator between them.
                return program.GetStandardOutputAsString() + program.GetErrorOutputAsString();
            }
        }

        public static string Run(string command, string args, string workingdir, string errorMsg)
        {
            var psi = new ProcessStartInfo
            {
                FileName = command,
                Arguments = args,
                WorkingDirectory = workingdir ?? string.Empty,
                CreateNoWindow = true
            };
            return Run(psi, null, errorMsg);
        }
    }
}
