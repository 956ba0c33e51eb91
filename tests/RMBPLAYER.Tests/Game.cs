using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using Gear;
using Player;
using Xunit;

// The plugin's state is the game's, one for the process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroTra.RMBPLAYER.Tests;

/// <summary>The plugin loaded once by the loader stand-in, as the host does, and the game's events.</summary>
internal static class Game
{
    private static readonly StringBuilder Output = new();
    private static readonly TextWriter Writer = TextWriter.Synchronized(new StringWriter(Output));
    internal static readonly PlayerAgent Player = new(isLocal: true);
    internal static readonly BasePlugin Loaded;

    static Game()
    {
        Console.SetOut(Writer);
        PlayerManager.LocalPlayer = Player;
        string config = Path.Combine(Path.GetTempPath(), "RMBPLAYER.Tests." + Guid.NewGuid().ToString("N"));
        Loaded = PluginLoader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "RMBPLAYER.dll"), config).Single();
    }

    internal static BulletWeapon Rifle(int clip) => new(InventorySlot.GearStandard, 1, clip, 30);

    /// <summary>Leaves the level and enters a new one, then wields the weapon.</summary>
    internal static T NewLevel<T>(T weapon) where T : BulletWeapon
    {
        GameStateManager.DoChangeState(eGameStateName.Lobby);
        GameStateManager.DoChangeState(eGameStateName.InLevel);
        Player.Wield(weapon);
        return weapon;
    }

    /// <summary>An enemy whose limb 0 is body and limb 1 its weak spot.</summary>
    internal static Dam_EnemyDamageBase Enemy(float health) => new(health, eLimbDamageType.Normal, eLimbDamageType.Weakspot);

    internal static void Fire(BulletWeapon weapon, Dam_EnemyDamageBase enemy, int limb, float damage)
    {
        weapon.AimedLimb = enemy.DamageLimbs[limb];
        weapon.Damage = damage;
        weapon.Fire(false);
    }

    internal static int LogLength { get { lock (Writer) return Output.Length; } }

    internal static string LogSince(int mark) { lock (Writer) return Output.ToString(mark, Output.Length - mark); }
}
