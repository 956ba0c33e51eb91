/*
 * Holds the plugin identity constants and the weapon slot categories that decide refund
 * eligibility.
 */
namespace SelroTra.RMBPLAYER;

internal static class PluginInfo
{
    internal const string Guid = "SelroTra.RMBPLAYER";
    internal const string Name = "RMBPLAYER";
    internal const string Version = "1.0.0";
}

internal enum WeaponSlot
{
    Other,
    Primary,
    Secondary
}
