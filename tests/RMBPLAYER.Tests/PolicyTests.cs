/*
 * Checks RMBPLAYERPolicy's pure rules without a game: trigger, health and weak-spot cases,
 * qualifying slots, archetype-ID list parsing and the magazine clamp.
 */
using Xunit;

namespace SelroTra.RMBPLAYER.Tests;

public class PolicyTests
{
    /// <summary>
    /// Holds every other ShouldRefund gate true; the defaults describe a primary-weapon body kill
    /// from 100 to 0 health.
    /// </summary>
    private static bool Refunds(string trigger = "Kill", float before = 100f, float after = 0f, bool weakspot = false, int slot = (int)WeaponSlot.Primary) =>
        RMBPLAYERPolicy.ShouldRefund(true, RMBPLAYERPolicy.ParseTrigger(trigger), true, before, after, true, weakspot, true, (WeaponSlot)slot, true);

    /// <summary>
    /// Hit needs health to fall, Weakspot modes need the weak spot, and health below zero still
    /// counts as a kill.
    /// </summary>
    [Theory]
    [InlineData("Kill", false, 0f, true)]
    [InlineData("Kill", true, 50f, false)]
    [InlineData("Hit", false, 50f, true)]
    [InlineData("Hit", false, 100f, false)]
    [InlineData("weak-spot_kill", false, 0f, false)]
    [InlineData("WeakspotKill", true, -5f, true)]
    [InlineData("WeakspotHit", false, 50f, false)]
    [InlineData("WeakspotHit", true, 50f, true)]
    public void EachTrigger_OnBodyAndWeakspot_KillAndHit(string trigger, bool weakspot, float healthAfter, bool refunds) =>
        Assert.Equal(refunds, Refunds(trigger, after: healthAfter, weakspot: weakspot));

    [Fact]
    public void DeadOrNonFiniteTargets_AndOtherSlots_RefundNothing()
    {
        // No refund when health was already zero before the shot or either value is NaN or
        // infinite.
        Assert.False(Refunds(before: 0f, after: -10f));
        Assert.False(Refunds(before: float.NaN));
        Assert.False(Refunds(after: float.NegativeInfinity));
        Assert.True(Refunds(slot: (int)WeaponSlot.Secondary));
        Assert.False(Refunds(slot: (int)WeaponSlot.Other));
    }

    /// <summary>
    /// A 0x prefix and text like "id:" around a number are tolerated; an empty setting allows
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("*", 7u, true)]
    [InlineData("3, 7", 7u, true)]
    [InlineData("0x1A", 26u, true)]
    [InlineData("id: 26", 26u, true)]
    [InlineData("3;8,abc,0xZZ", 7u, false)]
    [InlineData("", 7u, false)]
    public void AllowedWeaponArchetypeIDs(string configured, uint archetypeId, bool allowed) =>
        Assert.Equal(allowed, RMBPLAYERPolicy.IsAllowedWeaponId(configured, archetypeId));

    /// <summary>
    /// A negative clip of -3 comes back as 1, and a clip size of 0 leaves 5 as it is.
    /// </summary>
    [Theory]
    [InlineData(29, 30, 30)]
    [InlineData(30, 30, 30)]
    [InlineData(35, 30, 30)]
    [InlineData(-3, 30, 1)]
    [InlineData(5, 0, 5)]
    public void ARefund_NeverOverfillsTheMagazine(int clip, int clipSize, int refunded) =>
        Assert.Equal(refunded, RMBPLAYERPolicy.RefundOneRound(clip, clipSize));
}
