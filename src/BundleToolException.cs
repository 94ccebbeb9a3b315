using System;

namespace UnityEditor.Android
{
    /// <summary>
    /// Exception is thrown when bundle tool exits with non-zero code.
    /// </summary>
    internal class BundleToolException : Exception
    {
        /// <summary>
        /// Keeps only the caller's message. No exit code or inner exception is stored.
        /// </summary>
        public BundleToolException(string message) : base(message)
        {}
    }
}
