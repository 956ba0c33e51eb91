/*
 * Checks hitscan refunds end to end through the patched game: loading writes default settings and
 * patches four game methods, a killing rifle shot keeps its round exactly once, and a remote
 * teammate's kill changes no magazine.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;
using Xunit;

namespace SelroTra.RMBPLAYER.Tests;

public class RefundTests
{
    [Fact]
    public void Load_WritesTheDefaultSettings_AndPatchesTheGame()
    {
        string settings = File.ReadAllText(Game.Loaded.Config.ConfigFilePath);
        Assert.Contains("Enabled = true", settings);
        Assert.Contains("TriggerMode = Kill", settings);
        Assert.Contains("AllowedWeaponArchetypeIDs = *", settings);
        // Each of these methods must carry a patch owned by the plugin's GUID.
        foreach (MethodBase method in new[] { typeof(BulletWeapon).GetMethod("Fire")!, typeof(Dam_EnemyDamageBase).GetMethod("ReceiveBulletDamage")!,
                     typeof(Dam_EnemyDamageLimb).GetMethod("BulletDamage")!, typeof(GameStateManager).GetMethod("DoChangeState")! })
            Assert.Contains(PluginInfo.Guid, Harmony.GetPatchInfo(method)!.Owners);
    }

    [Fact]
    public void KillingShot_KeepsTheMagazine_OnceForTheBullet_AndANonLethalShotCostsItsRound()
    {
        var weapon = Game.NewLevel(Game.Rifle(clip: 10));
        var enemy = Game.Enemy(100);
        Game.Fire(weapon, enemy, limb: 0, damage: 40);
        // A 40-damage body shot leaves the enemy at 60, so the round stays spent.
        Assert.Equal(9, weapon.GetCurrentClip());

        // The weak-spot limb and its enemy both observe the one bullet.
        int mark = Game.LogLength;
        Game.Fire(weapon, enemy, limb: 1, damage: 80);
        Assert.Equal(9, weapon.GetCurrentClip());
        // Exactly one "refund held" line shows the bullet was not refunded twice.
        Assert.Single(Regex.Matches(Game.LogSince(mark), "refund held"));
    }

    [Fact]
    public void TeammatesKill_RefundsNothing()
    {
        var mine = Game.NewLevel(Game.Rifle(clip: 10));
        var theirs = Game.Rifle(clip: 10);
        new PlayerAgent(isLocal: false).Wield(theirs);
        Game.Fire(theirs, Game.Enemy(10), limb: 1, damage: 50);
        EngineLoop.RunFrame();
        // The teammate's shot spends its own round, which stays spent, and the local rifle is
        // untouched.
        Assert.Equal(9, theirs.GetCurrentClip());
        Assert.Equal(10, mine.GetCurrentClip());
    }
}
