/*
 * Decides whether a local player's weakspot kill earns a one-round magazine refund and computes
 * the refilled clip count. Load binds the enable switch and weapon allow-list, then applies the
 * Harmony patches. ShotRewardGate lets each gate instance grant at most one refund.
 */
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SelroTra.RMBPLAYER;

[BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    internal static Plugin Instance = null!;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<string> AllowedWeaponArchetypeIDs = null!;

    public override void Load()
    {
        // Instance and the config entries are assigned before patching, so these statics are set
        // once patched code can run.
        Instance = this;
        Enabled = Config.Bind("General", "Enabled", true,
            "Enable one-round magazine refunds for local weakspot kills.");
        AllowedWeaponArchetypeIDs = Config.Bind("Weapons", "AllowedWeaponArchetypeIDs", "*",
            "Comma-separated ItemEquippable ArchetypeID values; * enables every primary/secondary weapon. Hex IDs may use 0x prefix.");
        var harmony = new Harmony(PluginInfo.Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        WeaponFireScopePatch.Install(harmony);
        EwcShotBridge.Install(harmony, Log);
        Log.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded; local weakspot kills only; " +
            $"slots=GearStandard/GearSpecial; allowedArchetypeIDs={AllowedWeaponArchetypeIDs.Value}; " +
            "EWC path=ItemEquippable; no EWC assembly reference.");
        ShotRewardTracker.LogPatchReceipts(harmony, Log);
    }
}

internal static class RMBPLAYERPolicy
{
    internal static bool IsEligibleSlot(WeaponSlot slot) => slot is WeaponSlot.Primary or WeaponSlot.Secondary;

    internal static bool IsAllowedWeaponId(string configuredIds, uint archetypeId)
    {
        // A blank setting allows no weapon; a * token anywhere allows every weapon regardless of
        // other tokens.
        if (string.IsNullOrWhiteSpace(configuredIds)) return false;
        // Malformed tokens are skipped rather than failing the whole list.
        foreach (var raw in configuredIds.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var token = raw.Trim();
            if (token == "*") return true;
            if (token.StartsWith("id:", StringComparison.OrdinalIgnoreCase))
                token = token[3..].Trim();
            // Example: id:0x1F parses as hex 31 and matches archetype 31, as does decimal 31.
            if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (uint.TryParse(token[2..], NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out uint hex) && hex == archetypeId)
                    return true;
            }
            else if (uint.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out uint decimalId)
                     && decimalId == archetypeId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Health must cross from above zero to zero or below, so 12 to -3 passes, 0 to -5 fails, and
    /// NaN or infinite health always fails.
    /// </summary>
    internal static bool ShouldRefund(bool enabled, bool localPlayerSource,
        float healthBefore, float healthAfter,
        bool limbObserved, bool limbIsWeakspot, bool isWeapon, WeaponSlot slot,
        bool weaponAllowed)
        => enabled && localPlayerSource && IsFinite(healthBefore) && IsFinite(healthAfter)
           && healthBefore > 0f && healthAfter <= 0f
           && limbObserved && limbIsWeakspot && isWeapon && IsEligibleSlot(slot)
           && weaponAllowed;

    internal static int RefundOneRound(int currentClip, int clipSize)
    {
        // A non-positive clip size leaves the count unchanged; otherwise negatives clamp to 0 and
        // the result never exceeds clipSize, so 29 of 30 becomes 30, 30 stays 30, -2 becomes 1.
        if (clipSize <= 0) return currentClip;
        if (currentClip < 0) currentClip = 0;
        if (currentClip >= clipSize) return clipSize;
        return currentClip + 1;
    }

    internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

// Claims at most once, and only when the kill qualifies.
internal sealed class ShotRewardGate
{
    private bool _claimed;

    /// <summary>
    /// A non-qualifying call leaves the gate unclaimed, so a later qualifying kill can still claim
    /// it.
    /// </summary>
    internal bool TryClaim(bool qualifyingKill)
    {
        if (!qualifyingKill || _claimed) return false;
        _claimed = true;
        return true;
    }

    internal bool Claimed => _claimed;
}
