// Stand-in for the game with its mod loader: it loads the plugin through the loader stand-in, with
// its settings file in BepInEx/config beside this program, then plays the game's events read from
// standard input, one a line, and prints the wielded magazine and the aimed enemy's health.
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using Gear;
using Player;
using UnityEngine;

string gameFolder = AppContext.BaseDirectory;
var plugins = PluginLoader.LoadPlugins(Path.Combine(gameFolder, "RMBPLAYER.dll"), Path.Combine(gameFolder, "BepInEx", "config"));
foreach (var plugin in plugins) Console.WriteLine("settings file: " + plugin.Config.ConfigFilePath);

var player = new PlayerAgent(isLocal: true);
PlayerManager.LocalPlayer = player;
BulletWeapon? weapon = null;
Dam_EnemyDamageBase? enemy = null;
CultureInfo invariant = CultureInfo.InvariantCulture;

string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    try
    {
        switch (words[0])
        {
            case "state":
                GameStateManager.DoChangeState(Enum.Parse<eGameStateName>(words[1]));
                break;
            case "weapon":
                var slot = Enum.Parse<InventorySlot>(words[1]);
                uint id = uint.Parse(words[2], invariant);
                string[] clip = words[3].Split('/');
                var made = new object[] { slot, id, int.Parse(clip[0], invariant), int.Parse(clip[1], invariant) };
                weapon = words.Length > 4 && words[4] == "projectile"
                    // The add-on is loaded only now, after the plugin, as a plugin loaded later would be.
                    ? (BulletWeapon)Activator.CreateInstance(Assembly.Load("ExtraWeaponCustomization").GetType("EWC.CustomWeapon.ProjectileWeapon", true)!, made)!
                    : (BulletWeapon)Activator.CreateInstance(typeof(BulletWeapon), made)!;
                player.Wield(weapon);
                break;
            case "enemy":
                enemy = new Dam_EnemyDamageBase(float.Parse(words[1], invariant), eLimbDamageType.Normal, eLimbDamageType.Weakspot);
                break;
            case "fire":
                if (weapon == null || enemy == null) throw new InvalidOperationException("no weapon or no enemy yet");
                weapon.AimedLimb = enemy.DamageLimbs[int.Parse(words[1], invariant)];
                weapon.Damage = float.Parse(words[2], invariant);
                weapon.Fire(false);
                break;
            case "clip":
                (weapon ?? throw new InvalidOperationException("no weapon yet")).SetCurrentClip(int.Parse(words[1], invariant));
                break;
            case "frame":
                for (int frames = words.Length > 1 ? int.Parse(words[1], invariant) : 1; frames > 0; frames--) EngineLoop.RunFrame();
                break;
            case "wait":
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], invariant)));
                break;
            default:
                throw new FormatException("unknown event");
        }
        Console.WriteLine($"> {line.Trim()}: clip {(weapon == null ? "-" : $"{weapon.GetCurrentClip()}/{weapon.GetMaxClip()}")}; enemy health {(enemy == null ? "-" : enemy.Health.ToString(invariant))}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: '{line.Trim()}': {e.GetType().Name}: {e.Message}");
    }
}
