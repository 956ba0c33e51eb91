/*
 * Covers refund behaviour over time: settings edited on disk take effect on the next shot, a
 * refund the game writes away is put back until a later shot, and a level change drops pending
 * refunds. All tests share the one loaded plugin and its config file.
 */
using EWC.CustomWeapon;
using UnityEngine;
using Xunit;

namespace SelroTra.RMBPLAYER.Tests;

public class SessionTests
{
    [Fact]
    public void SettingsEditedOnDisk_ApplyOnTheNextShot()
    {
        string path = Game.Loaded.Config.ConfigFilePath, original = File.ReadAllText(path);
        // The finally restores and reloads the shared config file so later tests see the defaults
        // again.
        try
        {
            var weapon = Game.NewLevel(Game.Rifle(clip: 10));
            Edit(path, original.Replace("Enabled = true", "Enabled = false"));
            Game.Fire(weapon, Game.Enemy(10), limb: 0, damage: 50);
            Assert.Equal(9, weapon.GetCurrentClip());

            Edit(path, original.Replace("TriggerMode = Kill", "TriggerMode = Hit"));
            Game.Fire(weapon, Game.Enemy(100), limb: 0, damage: 50);
            // Under Hit a non-lethal 50-damage shot refunds, so the clip stays at the 9 left by
            // the earlier unrefunded shot.
            Assert.Equal(9, weapon.GetCurrentClip());
        }
        finally
        {
            File.WriteAllText(path, original);
            Game.Loaded.Config.Reload();
        }
    }

    // The watcher reports an edit on a thread of its own; a second is ample for it to arrive.
    private static void Edit(string path, string text)
    {
        File.WriteAllText(path, text);
        Thread.Sleep(1000);
    }

    [Fact]
    public void AnAppliedRefund_WrittenAwayByTheGame_IsRestoredUntilALaterShot()
    {
        var weapon = Game.NewLevel(Game.Rifle(clip: 10));
        Game.Fire(weapon, Game.Enemy(10), limb: 0, damage: 50);
        // Stands in for the game writing the clip back down to 9 after the refund; the next frame
        // restores 10.
        weapon.SetCurrentClip(9);
        EngineLoop.RunFrame();
        Assert.Equal(10, weapon.GetCurrentClip());

        // The later shot kills nothing: its spent round is not the refund's, and stays spent.
        Game.Fire(weapon, Game.Enemy(100), limb: 0, damage: 1);
        EngineLoop.RunFrame();
        Assert.Equal(9, weapon.GetCurrentClip());
    }

    [Fact]
    public void LeavingTheLevel_DropsHeldAndWatchedRefunds()
    {
        var launcher = Game.NewLevel(new ProjectileWeapon(InventorySlot.GearSpecial, 2, 5, 5));
        Game.Fire(launcher, Game.Enemy(10), limb: 0, damage: 50);
        launcher.SetCurrentClip(5);
        EngineLoop.RunFrame();
        var rifle = Game.Rifle(clip: 10);
        Game.Player.Wield(rifle);
        Game.Fire(rifle, Game.Enemy(10), limb: 0, damage: 50);

        // Leaving for AfterLevel must discard the launcher's held refund and the rifle's watched
        // one, so neither clip rises on the next frame.
        GameStateManager.DoChangeState(eGameStateName.AfterLevel);
        launcher.SetCurrentClip(3);
        rifle.SetCurrentClip(9);
        EngineLoop.RunFrame();
        Assert.Equal(3, launcher.GetCurrentClip());
        Assert.Equal(9, rifle.GetCurrentClip());
    }
}
