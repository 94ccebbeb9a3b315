/*
 * Cleans raw model and brand text for AndroidDeviceInfo.DisplayName, returning null when the
 * property is null or empty so the caller can leave that part out.
 */
using System;
using System.Text;
using UnityEditor;
using UnityEditor.Android.Adb;

namespace UnityEditor.Android
{
    internal class AndroidDeviceInfoHelper
    {
        public static string GetModelDisplayName(AndroidDeviceInfo deviceInfo)
        {
            var result = deviceInfo.Model;
            if (string.IsNullOrEmpty(result)) return null;

            var sb = new StringBuilder(result);
            sb.Replace("SAMSUNG-", "");
            // Dashes are replaced only after "SAMSUNG-" has been removed, so the prefix still
            // matches.
            sb.Replace('_', ' ').Replace('-', ' ');

            return sb.ToString();
        }

        public static string GetBrandDisplayName(AndroidDeviceInfo deviceInfo)
        {
            var result = deviceInfo.Brand;
            if (string.IsNullOrEmpty(result)) return null;

            result = result.Replace("_", " ");
            // A fixed en-US culture keeps the casing independent of the machine's locale; for
            // example, "google" becomes "Google".
            result = new System.Globalization.CultureInfo("en-US").TextInfo.ToTitleCase(result);
            return result;
        }
    }
}
