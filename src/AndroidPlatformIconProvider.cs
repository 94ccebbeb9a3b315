/*
 * Supplies the Android icon set to the editor's platform icon system: a fixed table of required
 * icons for adaptive, round and legacy kinds, plus checks of which kinds the target SDK supports.
 * The target SDK level is looked up once and cached in m_TargetSDKVersion. It comes from player
 * settings, or from the highest installed SDK platform when the target is set to automatic.
 * UpdateSDKVersion refreshes the cache, and a failed lookup leaves it empty, so the support checks
 * return false and retry on the next read.
 */
using System.Collections.Generic;
using UnityEditor.Utils;
using UnityEngine;

namespace UnityEditor.Android
{
    internal class AndroidPlatformIconProvider : IPlatformIconProvider
    {
        /// <summary>
        /// Null until a lookup succeeds; keeps its old value if a later UpdateSDKVersion fails.
        /// </summary>
        private int? m_TargetSDKVersion;

        /// <summary>
        /// Six densities per kind, from xxxhdpi down to ldpi. Sizes follow 4:3:2:1.5:1:0.75 of mdpi
        /// (48 px for round and legacy), and adaptive sizes are 2.25 times those, for example 108
        /// for mdpi.
        /// </summary>
        private static readonly Dictionary<PlatformIconKind, PlatformIcon[]> k_RequiredIcons = new Dictionary<PlatformIconKind, PlatformIcon[]>()
        {
            {
                AndroidPlatformIconKind.Adaptive, new[]
                {
                    new PlatformIcon(432, 432, 2, 2, "", "xxxhdpi", AndroidPlatformIconKind.Adaptive, false),
                    new PlatformIcon(324, 324, 2, 2, "", "xxhdpi",  AndroidPlatformIconKind.Adaptive, false),
                    new PlatformIcon(216, 216, 2, 2, "", "xhdpi",   AndroidPlatformIconKind.Adaptive, false),
                    new PlatformIcon(162, 162, 2, 2, "", "hdpi",    AndroidPlatformIconKind.Adaptive, false),
                    new PlatformIcon(108, 108, 2, 2, "", "mdpi",    AndroidPlatformIconKind.Adaptive, false),
                    new PlatformIcon(81,  81,  2, 2, "", "ldpi",    AndroidPlatformIconKind.Adaptive, false)
                }
            },
            {
                AndroidPlatformIconKind.Round, new[]
                {
                    new PlatformIcon(192, 192, 1, 1, "", "xxxhdpi", AndroidPlatformIconKind.Round, true),
                    new PlatformIcon(144, 144, 1, 1, "", "xxhdpi",  AndroidPlatformIconKind.Round, true),
                    new PlatformIcon(96, 96, 1, 1, "", "xhdpi",     AndroidPlatformIconKind.Round, true),
                    new PlatformIcon(72, 72, 1, 1, "", "hdpi",      AndroidPlatformIconKind.Round, true),
                    new PlatformIcon(48, 48, 1, 1, "", "mdpi",      AndroidPlatformIconKind.Round, true),
                    new PlatformIcon(36, 36, 1, 1, "", "ldpi",      AndroidPlatformIconKind.Round, true)
                }
            },
            {
                AndroidPlatformIconKind.Legacy, new[]
                {
                    new PlatformIcon(192, 192, 1, 1, "", "xxxhdpi",  AndroidPlatformIconKind.Legacy, true),
                    new PlatformIcon(144, 144, 1, 1, "", "xxhdpi",   AndroidPlatformIconKind.Legacy, true),
                    new PlatformIcon(96,  96,  1, 1, "", "xhdpi",    AndroidPlatformIconKind.Legacy, true),
                    new PlatformIcon(72,  72,  1, 1, "", "hdpi",     AndroidPlatformIconKind.Legacy, true),
                    new PlatformIcon(48,  48,  1, 1, "", "mdpi",     AndroidPlatformIconKind.Legacy, true),
                    new PlatformIcon(36,  36,  1, 1, "", "ldpi",     AndroidPlatformIconKind.Legacy, true)
                }
            }
        };

        public bool targetSDKSupportsAdaptiveIcons
        {
            get
            {
                if (!m_TargetSDKVersion.HasValue)
                    UpdateSDKVersion();
                // Adaptive icons need target API level 26 or higher; a missing level counts as
                // unsupported.
                return m_TargetSDKVersion.HasValue ? m_TargetSDKVersion.Value >= (int)AndroidSdkVersions.AndroidApiLevel26: false;
            }
        }

        public bool targetSDKSupportsRoundIcons
        {
            get
            {
                if (!m_TargetSDKVersion.HasValue)
                    UpdateSDKVersion();
                // Round icons need API level 25 or higher.
                return m_TargetSDKVersion.HasValue ? m_TargetSDKVersion.Value >= (int)AndroidSdkVersions.AndroidApiLevel25 : false;
            }
        }

        public Dictionary<PlatformIconKind, PlatformIcon[]> GetRequiredPlatformIcons()
        {
            // The shared static dictionary itself is returned, not a copy.
            return k_RequiredIcons;
        }

        public PlatformIconKind GetPlatformIconKindFromEnumValue(IconKind kind)
        {
            // Every IconKind value maps to the legacy kind.
            return AndroidPlatformIconKind.Legacy;
        }

        public void UpdateSDKVersion()
        {
            try
            {
                m_TargetSDKVersion = GetCurrentSetAndroidSDKVersion();
            }
            catch (CommandInvokationFailure e)
            {
                // Only CommandInvokationFailure is caught and logged; other exceptions propagate
                // to the caller.
                Debug.LogError(e.HighLevelMessage);
            }
        }

        public static int GetCurrentSetAndroidSDKVersion()
        {
            var sdkVersion = PlayerSettings.Android.targetSdkVersion;
            if (sdkVersion != AndroidSdkVersions.AndroidApiLevelAuto)
                return (int)sdkVersion;

            // With automatic targeting, the major number of the newest installed platform is used,
            // for example 28 when platform 28 is the highest. A non-positive value becomes 0,
            // which fails both support checks.
            int version = SDKManager.GetInstance().HighestVersionInstalled(SDKManager.Component.Platform).Major;
            return version > 0 ? version : 0;
        }

        public bool ValidIconsAvailableForKindIfAnySet(PlatformIconKind kind)
        {
            var icons = PlayerSettings.GetPlatformIcons(BuildTargetGroup.Android, kind);
            var hasAnyIcons = PlayerSettings.GetNonEmptyPlatformIconCount(icons) > 0;
            // Kinds with no icons at all pass; once any icon is set, at least one must be valid.
            if (hasAnyIcons)
            {
                return PlayerSettings.GetValidPlatformIconCount(icons) > 0;
            }

            return true;
        }
    }
}
