/*
 * Resolves native code addresses in one library to source locations by running the NDK symbolizer
 * once and returning its output as lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor.Utils;
using Object = UnityEngine.Object;

namespace UnityEditor.Android
{
    public class Addr2LineWrapper
    {
        public static string[] Run(string libPath, IEnumerable<string> addresses)
        {
            var symbolizerPath = AndroidNDKTools.GetInstanceOrThrow().SymbolizerPath;
            var processStartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = symbolizerPath,
                Arguments = "-p -e \"" + libPath + "\" " + string.Join(" ", addresses.ToArray()),
                WorkingDirectory = "",
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            // Because the output is split on '\n' alone, a trailing newline gives an empty last
            // entry.
            return Command.Run(processStartInfo, null, null).Split('\n');
        }
    }
}
