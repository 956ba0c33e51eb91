/*
 * BepInEx entry point: it binds the three config entries, then installs the attribute patches, the
 * reflective Fire patch, the EWC bridge, the config watcher and the per-frame tick, and finally
 * logs the active settings. ApplyPendingConfigReload is where a reload requested by the watcher is
 * actually applied and reported; the fire and state-change prefixes call it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SelroTra.RMBPLAYER;

[BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Set at the start of Load so that patches can reach Config and Log. While it is null,
    /// ApplyPendingConfigReload does nothing.
    /// </summary>
    internal static Plugin? Instance;

    internal static ConfigEntry<bool>? Enabled;
    internal static ConfigEntry<string>? TriggerMode;
    internal static ConfigEntry<string>? AllowedWeaponArchetypeIDs;

    /// <summary>
    /// If TriggerMode has not been bound yet, the name of Kill is parsed instead.
    /// </summary>
    internal static RefundTrigger CurrentTrigger => RMBPLAYERPolicy.ParseTrigger(TriggerMode?.Value ?? nameof(RefundTrigger.Kill));

    public override void Load()
    {
        Instance = this;
        Enabled = Config.Bind("General", "Enabled", true, "Enable one-round magazine refunds for local kills or hits, as selected by TriggerMode.");
        TriggerMode = Config.Bind(
            "General",
            "TriggerMode",
            nameof(RefundTrigger.Kill),
            new ConfigDescription(
                "Kill = any bullet kill returns a round, body or weakspot. Hit = any bullet hit that deals damage returns a round. WeakspotKill / WeakspotHit apply the same rules but only to a weakspot limb hit. Every mode stays capped at one refund per shot.",
                new AcceptableValueList<string>(nameof(RefundTrigger.Kill), nameof(RefundTrigger.Hit), nameof(RefundTrigger.WeakspotKill), nameof(RefundTrigger.WeakspotHit))));
        AllowedWeaponArchetypeIDs = Config.Bind(
            "Weapons",
            "AllowedWeaponArchetypeIDs",
            "*",
            "Comma-separated ItemEquippable ArchetypeID values; * enables every primary/secondary weapon. Hex IDs may use 0x prefix.");

        // PatchAll only applies the classes carrying HarmonyPatch attributes. The Fire patch and
        // the EWC bridge have none, so they are installed explicitly with the same instance.
        var harmony = new Harmony(PluginInfo.Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        WeaponFireScopePatch.Install(harmony);
        EwcShotBridge.Install(harmony, Log);
        // Installed after every entry is bound, so a reload can never be requested before the
        // entries exist.
        ConfigHotReload.Install(Config, Log);

        // Per-frame ticker for held refunds.
        var tickInstalled = RefundTickBehaviour.TryInstall(out string tickStatus);
        Log.LogInfo($"[RMBPLAYER] per-frame refund tick: {tickStatus}{(tickInstalled ? string.Empty : " (held refunds fall back to shot boundaries)")}.");

        // Parsed here only to warn at load; a value that fails to parse is not rejected.
        if (!RMBPLAYERPolicy.TryParseTrigger(TriggerMode.Value, out _))
            Log.LogWarning($"[RMBPLAYER][DIAG] TriggerMode '{TriggerMode.Value}' is not one of Kill / Hit / WeakspotKill / WeakspotHit; using Kill.");
        Log.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded; trigger={CurrentTrigger}; weakspotRequired={RMBPLAYERPolicy.RequiresWeakspot(CurrentTrigger)}; local player only; slots=GearStandard/GearSpecial; allowedArchetypeIDs={AllowedWeaponArchetypeIDs.Value}; EWC path=ItemEquippable; no EWC assembly reference.");

        ShotRewardTracker.LogPatchReceipts(harmony, Log);
    }

    internal static void ApplyPendingConfigReload()
    {
        // Instance is read once, so both the reload and the logging below use the same plugin.
        var instance = Instance;
        if (instance is null) return;

        if (!ConfigHotReload.ApplyIfRequested(instance.Config, instance.Log))
            return;

        // The null-forgiving reads hold because ApplyIfRequested can only return true after the
        // watcher that Load installs once the entries are bound.
        instance.Log.LogInfo($"[RMBPLAYER] config reloaded from disk: enabled={Enabled!.Value};trigger={CurrentTrigger};allowedArchetypeIDs={AllowedWeaponArchetypeIDs!.Value}.");
        if (!RMBPLAYERPolicy.TryParseTrigger(TriggerMode!.Value, out _))
            instance.Log.LogWarning($"[RMBPLAYER][DIAG] TriggerMode '{TriggerMode.Value}' is not one of Kill / Hit / WeakspotKill / WeakspotHit; using Kill.");
    }
}
