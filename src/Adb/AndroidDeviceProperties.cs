using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEditor.Android.Adb
{
    /// <summary>
    /// The system properties of a device as `adb shell getprop` prints them, one `[key]: [value]`
    /// per line. A key the device does not report reads as an empty string.
    /// </summary>
    internal class AndroidDeviceProperties
    {
        private static readonly Regex s_Line = new Regex(@"^\s*\[([^\]]*)\]\s*:\s*\[(.*)\]\s*$");
        private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();

        public AndroidDeviceProperties(string getpropOutput)
        {
            // Lines in any other form (for example the rest of a value that spans lines) are skipped.
            foreach (var line in getpropOutput.Split('\n'))
            {
                var match = s_Line.Match(line.TrimEnd('\r'));
                if (match.Success)
                    m_Values[match.Groups[1].Value] = match.Groups[2].Value;
            }
        }

        public string this[string key]
        {
            get
            {
                string value;
                return m_Values.TryGetValue(key, out value) ? value : "";
            }
        }
    }
}
