/*
 * Declares the Android icon kinds as three shared read-only PlatformIconKind values, each made
 * from a number and a label.
 */
namespace UnityEditor.Android
{
    public static class AndroidPlatformIconKind
    {
        public static readonly PlatformIconKind Adaptive = new PlatformIconKind(0, "Adaptive icons");
        public static readonly PlatformIconKind Round = new PlatformIconKind(1, "Round icons");
        public static readonly PlatformIconKind Legacy = new PlatformIconKind(2, "Legacy icons");
    }
}
