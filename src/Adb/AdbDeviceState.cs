using System;
using System.Collections.Generic;

namespace UnityEditor.Android.Adb
{
    /// <summary>
    /// One line of `adb devices`: the device id and its state. Only "device" means ready; others
    /// are for example "offline" and "unauthorized".
    /// </summary>
    internal struct AdbDeviceState
    {
        public string Id;
        public string State;

        public bool IsReady
        {
            get { return State == "device"; }
        }

        /// <summary>
        /// Reads the `<id>\t<state>` lines after the "List of devices attached" header. Messages of
        /// the adb server (starting with '*') are skipped.
        /// </summary>
        public static List<AdbDeviceState> Parse(string devicesOutput)
        {
            var devices = new List<AdbDeviceState>();
            foreach (var rawLine in devicesOutput.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("*") || line.StartsWith("List of devices"))
                    continue;
                var fields = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 2)
                    continue;
                devices.Add(new AdbDeviceState { Id = fields[0], State = fields[1] });
            }
            return devices;
        }
    }
}
