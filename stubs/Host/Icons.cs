// Stands in for the host editor: platform icons and the per-platform icon providers that
// PlayerSettings keeps.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEditor
{
    /// <summary>A kind of platform icon (for Android: adaptive, round, legacy).</summary>
    public class PlatformIconKind
    {
        public int kind { get; }
        public string customName { get; }

        public PlatformIconKind(int kind, string customName)
        {
            this.kind = kind;
            this.customName = customName;
        }

        public override string ToString() => customName;
    }

    /// <summary>One required icon of a platform: its size, its layers and, once set, its texture.</summary>
    public class PlatformIcon
    {
        Texture2D m_Texture;

        public int width { get; }
        public int height { get; }
        public int minLayerCount { get; }
        public int maxLayerCount { get; }
        public string iconSubKind { get; }
        public string description { get; }
        public PlatformIconKind kind { get; }
        public bool draggable { get; }

        public PlatformIcon(int width, int height, int minLayerCount, int maxLayerCount, string iconSubKind, string description, PlatformIconKind kind, bool draggable)
        {
            this.width = width;
            this.height = height;
            this.minLayerCount = minLayerCount;
            this.maxLayerCount = maxLayerCount;
            this.iconSubKind = iconSubKind;
            this.description = description;
            this.kind = kind;
            this.draggable = draggable;
        }

        /// <summary>
        /// Keeps a single texture per icon; Unity's PlatformIcon holds one per layer, and its
        /// SetTexture and GetTexture take a layer index.
        /// </summary>
        public void SetTexture(Texture2D texture) => m_Texture = texture;
        public Texture2D GetTexture() => m_Texture;
    }

    public interface IPlatformIconProvider
    {
        bool targetSDKSupportsAdaptiveIcons { get; }
        bool targetSDKSupportsRoundIcons { get; }
        Dictionary<PlatformIconKind, PlatformIcon[]> GetRequiredPlatformIcons();
        PlatformIconKind GetPlatformIconKindFromEnumValue(IconKind kind);
        bool ValidIconsAvailableForKindIfAnySet(PlatformIconKind kind);
    }

    public static partial class PlayerSettings
    {
        static readonly Dictionary<BuildTargetGroup, IPlatformIconProvider> s_IconProviders = new Dictionary<BuildTargetGroup, IPlatformIconProvider>();
        static readonly Dictionary<(BuildTargetGroup, PlatformIconKind), PlatformIcon[]> s_Icons = new Dictionary<(BuildTargetGroup, PlatformIconKind), PlatformIcon[]>();

        public static void RegisterPlatformIconProvider(BuildTargetGroup group, IPlatformIconProvider provider) => s_IconProviders[group] = provider;

        public static IPlatformIconProvider GetPlatformIconProvider(BuildTargetGroup group) =>
            s_IconProviders.TryGetValue(group, out var p) ? p : null;

        /// <summary>The icons set for the kind, or none.</summary>
        public static PlatformIcon[] GetPlatformIcons(BuildTargetGroup group, PlatformIconKind kind) =>
            s_Icons.TryGetValue((group, kind), out var icons) ? icons : new PlatformIcon[0];

        public static void SetPlatformIcons(BuildTargetGroup group, PlatformIconKind kind, PlatformIcon[] icons) => s_Icons[(group, kind)] = icons;

        public static int GetNonEmptyPlatformIconCount(PlatformIcon[] icons) => icons.Count(i => i.GetTexture() != null);

        /// <summary>Icons whose texture is set and has the icon's size.</summary>
        public static int GetValidPlatformIconCount(PlatformIcon[] icons) =>
            icons.Count(i => i.GetTexture() != null && i.GetTexture().width == i.width && i.GetTexture().height == i.height);
    }
}
