/*
 * Decides whether a local player's weapon hit or kill earns back one round, and computes the
 * refilled clip count. Configuration strings are turned into an allowed-weapon check and a refund
 * trigger. ShouldRefund combines those results with health readings and the weapon slot, and
 * RefundOneRound then applies the refund. All members are static and keep no state.
 */
using System;

namespace SelroTra.RMBPLAYER;

internal static class PluginInfo
{
    internal const string Guid = "SelroTra.RMBPLAYER";
    internal const string Name = "RMBPLAYER";
    internal const string Version = "1.0.2";
}

internal enum RefundTrigger
{
    Kill = 0,
    Hit = 1,
    WeakspotKill = 2,
    WeakspotHit = 3,
}

internal enum WeaponSlot
{
    Other = 0,
    Primary = 1,
    Secondary = 2,
}

internal static class RMBPLAYERPolicy
{
    internal static bool IsEligibleSlot(WeaponSlot slot)
        => slot is WeaponSlot.Primary or WeaponSlot.Secondary;

    // AllowedWeaponArchetypeIDs: "*" = all weapons; empty = none; comma/semicolon list of decimal or
    // 0x-hex ItemEquippable.ArchetypeID values.
    internal static bool IsAllowedWeaponId(string? configuredIds, uint archetypeId)
    {
        if (string.IsNullOrWhiteSpace(configuredIds))
            return false;
        var tokens = configuredIds.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // A token that fails to parse is skipped, so one bad entry does not block later matches.
        foreach (var raw in tokens)
        {
            var token = raw.Trim();
            if (token == "*")
                return true;
            // An optional id: prefix is stripped first, so "id: 0x1A" becomes "0x1A" and matches
            // archetype 26.
            if (token.StartsWith("id:", StringComparison.OrdinalIgnoreCase))
                token = token.Substring(3).Trim();
            // Decimal tokens use NumberStyles.None, so a sign or a stray letter makes the token
            // fail to parse.
            if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (uint.TryParse(token.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier,
                        System.Globalization.CultureInfo.InvariantCulture, out var hex) && hex == archetypeId)
                    return true;
            }
            else if (uint.TryParse(token, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var dec)
                && dec == archetypeId)
            {
                return true;
            }
        }
        return false;
    }

    internal static bool TryParseTrigger(string? raw, out RefundTrigger trigger)
    {
        trigger = RefundTrigger.Kill;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        // Case, spaces, hyphens and underscores are ignored, so "Weak-Spot Hit" becomes
        // "weakspothit"; the weakpoint spellings are aliases.
        switch (raw.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty))
        {
            case "kill":
                trigger = RefundTrigger.Kill;
                return true;
            case "hit":
                trigger = RefundTrigger.Hit;
                return true;
            case "weakspotkill":
            case "weakpointkill":
                trigger = RefundTrigger.WeakspotKill;
                return true;
            case "weakspothit":
            case "weakpointhit":
                trigger = RefundTrigger.WeakspotHit;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Blank or unknown trigger text falls back to Kill instead of failing.
    /// </summary>
    internal static RefundTrigger ParseTrigger(string? raw)
        => TryParseTrigger(raw, out var trigger) ? trigger : RefundTrigger.Kill;

    internal static bool RequiresWeakspot(RefundTrigger trigger)
        => trigger == RefundTrigger.WeakspotKill || trigger == RefundTrigger.WeakspotHit;

    internal static bool IsHitTrigger(RefundTrigger trigger)
        => trigger == RefundTrigger.Hit || trigger == RefundTrigger.WeakspotHit;

    // healthBefore/healthAfter are the target's health. Both must be finite and healthBefore must be
    // positive. Hit triggers require health to decrease; kill triggers require health <= 0.
    // Weak-spot triggers additionally require an observed weak-spot limb.
    internal static bool ShouldRefund(bool enabled, RefundTrigger trigger, bool localPlayerSource, float healthBefore, float healthAfter, bool limbObserved, bool limbIsWeakspot, bool isWeapon, WeaponSlot slot, bool weaponAllowed)
    {
        // Source, weapon and slot gates run first, and any failure ends the check before health is
        // examined.
        if (!enabled || !localPlayerSource || !isWeapon || !IsEligibleSlot(slot) || !weaponAllowed)
            return false;
        // NaN or infinite readings reject the event outright.
        if (!IsFinite(healthBefore) || !IsFinite(healthAfter))
            return false;
        // A target already at or below zero health cannot earn a refund, so hits on a dead target
        // never count.
        if (healthBefore <= 0f)
            return false;
        // Both flags must be true, so an unobserved limb fails even when limbIsWeakspot is set.
        if (RequiresWeakspot(trigger) && !(limbObserved && limbIsWeakspot))
            return false;
        // Example: health going from 50 to 30 refunds for Hit but not for Kill, while 50 to -5
        // refunds for both.
        if (IsHitTrigger(trigger))
            return healthAfter < healthBefore;
        return healthAfter <= 0f;
    }

    internal static int RefundOneRound(int currentClip, int clipSize)
    {
        // A non-positive clip size returns currentClip unchanged, even when it is negative.
        if (clipSize <= 0)
            return currentClip;
        // A negative count clamps to zero first, so -3 with clipSize 10 gives 1; a clip at or over
        // capacity returns clipSize, so 12 of 10 gives 10.
        if (currentClip < 0)
            currentClip = 0;
        if (currentClip >= clipSize)
            return clipSize;
        return currentClip + 1;
    }

    internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
