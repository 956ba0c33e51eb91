/*
 * Exercises refunds for a projectile launcher, whose kill lands on later engine frames rather than
 * inside the fire call. The refund must arrive exactly once, wait while the magazine is full,
 * expire after 15 seconds without room, and give way to a newer held refund.
 */
using EWC.CustomWeapon;
using UnityEngine;
using Xunit;

namespace SelroTra.RMBPLAYER.Tests;

public class ProjectileTests
{
    private static ProjectileWeapon Launcher(int clip) => Game.NewLevel(new ProjectileWeapon(InventorySlot.GearSpecial, 2, clip, 5));

    [Fact]
    public void AProjectileKill_LandingAfterFireReturned_RefundsItsShotOnce()
    {
        var launcher = Launcher(clip: 4);
        var enemy = Game.Enemy(10);
        Game.Fire(launcher, enemy, limb: 1, damage: 50);
        // Right after Fire returns the round is spent and the enemy still has 10 health; two
        // frames later the hit has landed, taking it to -40, and the round is back.
        Assert.Equal((3, 10f), (launcher.GetCurrentClip(), enemy.Health));
        EngineLoop.RunFrame();
        EngineLoop.RunFrame();
        Assert.Equal((4, -40f), (launcher.GetCurrentClip(), enemy.Health));
    }

    [Fact]
    public void ADelayedKillIntoAFullMagazine_IsHeldUntilThereIsRoom_AndDroppedAfter15s()
    {
        var launcher = Launcher(clip: 5);
        Game.Fire(launcher, Game.Enemy(10), limb: 0, damage: 50);
        launcher.SetCurrentClip(5);
        EngineLoop.RunFrame();
        Assert.Equal(5, launcher.GetCurrentClip());
        launcher.SetCurrentClip(3);
        EngineLoop.RunFrame();
        Assert.Equal(4, launcher.GetCurrentClip());

        Game.Fire(launcher, Game.Enemy(10), limb: 0, damage: 50);
        launcher.SetCurrentClip(5);
        EngineLoop.RunFrame();
        // Sleeps past the 15-second hold window so the next frame drops the held refund; the room
        // opened at 3 then stays 3.
        Thread.Sleep(15100);
        int mark = Game.LogLength;
        EngineLoop.RunFrame();
        launcher.SetCurrentClip(3);
        EngineLoop.RunFrame();
        Assert.Equal(3, launcher.GetCurrentClip());
        Assert.Contains("[Warning:RMBPLAYER] [RMBPLAYER][DIAG] held refund discarded (no free magazine slot within 15s)", Game.LogSince(mark));
    }

    [Fact]
    public void ASecondHeldRefund_SupersedesTheFirst()
    {
        var launcher = Launcher(clip: 5);
        Game.Fire(launcher, Game.Enemy(10), limb: 0, damage: 50);
        Game.Fire(launcher, Game.Enemy(10), limb: 0, damage: 50);
        launcher.SetCurrentClip(5);
        int mark = Game.LogLength;
        EngineLoop.RunFrame();
        // Both kills are held against a full magazine and only the later one survives, so opening
        // room yields one round, not two.
        Assert.Contains("held refund discarded (superseded by a later shot)", Game.LogSince(mark));
        launcher.SetCurrentClip(3);
        EngineLoop.RunFrame();
        EngineLoop.RunFrame();
        Assert.Equal(4, launcher.GetCurrentClip());
    }
}
