/*
 * Harmony patches send weapon fire, enemy bullet damage, limb bullet damage and game state changes
 * into ShotRewardTracker. Each damage or fire patch pairs a prefix that opens a scope with a
 * finalizer that closes it and hands back the exception Harmony should rethrow. Fire(bool) is
 * patched by reflection on every concrete BulletWeapon type that declares it, both at install and
 * whenever an assembly loads later. ConfigHotReload only raises a flag from watcher callbacks, and
 * the flag is consumed inside the fire and state-change prefixes. EwcShotBridge links delayed
 * projectiles to the fire scope active when they were created, and restores that scope around
 * their later hits.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Agents;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SNetwork;
using UnityEngine;

namespace SelroTra.RMBPLAYER
{
/// <summary>
/// Not attribute-driven: Install must be called with a Harmony instance before any Fire method gets
/// patched.
/// </summary>
internal static class WeaponFireScopePatch
{
    /// <summary>
    /// PatchLock guards PatchedMethods because AssemblyLoad is raised on whichever thread loads the
    /// assembly, so scans can overlap.
    /// </summary>
    private static readonly object PatchLock = new object();
    private static readonly HashSet<MethodBase> PatchedMethods = new HashSet<MethodBase>();
    private static Harmony _harmony;
    /// <summary>
    /// Keeps repeated Install calls from subscribing OnAssemblyLoad more than once.
    /// </summary>
    private static bool _watchingAssemblyLoad;

    internal static void Install(Harmony harmony)
    {
        // Set before scanning because PatchFire patches through _harmony.
        _harmony = harmony;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            PatchAssembly(assembly);

        if (!_watchingAssemblyLoad)
        {
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            _watchingAssemblyLoad = true;
        }
    }

    /// <summary>
    /// Exceptions are caught here so a failed scan never escapes into the assembly loader.
    /// </summary>
    private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
        try { PatchAssembly(args.LoadedAssembly); }
        catch (Exception exception) { Plugin.Instance?.Log.LogWarning("[RMBPLAYER][DIAG] late weapon scan skipped: " + exception.GetType().Name); }
    }

    private static void PatchAssembly(Assembly assembly)
    {
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException exception) { types = exception.Types; }
        catch { return; }

        foreach (Type type in types)
        {
            // IsAssignableFrom also accepts BulletWeapon itself, so the base type is patched too
            // whenever it is concrete.
            if (type != null && !type.IsAbstract && typeof(BulletWeapon).IsAssignableFrom(type)) PatchFire(type);
        }
    }

    private static void PatchFire(Type type)
    {
        MethodInfo fire;
        // DeclaredMethod ignores inherited methods, so a subclass that does not override
        // Fire(bool) yields null and is skipped. The inherited Fire is only patched through the
        // type that declares it.
        try { fire = AccessTools.DeclaredMethod(type, "Fire", new[] { typeof(bool) }); }
        catch { return; }
        if (fire == null) return;
        lock (PatchLock)
        {
            // The method is claimed before patching, so two overlapping scans cannot both patch
            // it. A false result means it was already claimed.
            if (!PatchedMethods.Add(fire)) return;
        }

        try
        {
            MethodInfo prefix = typeof(WeaponFireScopePatch).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo finalizer = typeof(WeaponFireScopePatch).GetMethod(nameof(Finalizer), BindingFlags.Static | BindingFlags.NonPublic);
            _harmony.Patch(fire, new HarmonyMethod(prefix), null, null, new HarmonyMethod(finalizer));
            Plugin.Instance?.Log.LogInfo($"[RMBPLAYER][DIAG] Fire scope patched: {type.FullName}.Fire(bool).");
        }
        catch (Exception exception)
        {
            // Releasing the claim after a failure lets a later assembly scan try the same method
            // again.
            lock (PatchLock) PatchedMethods.Remove(fire);
            Plugin.Instance?.Log.LogWarning($"[RMBPLAYER][DIAG] Fire patch skipped: {type.FullName}; {exception.GetType().Name}.");
        }
    }

    /// <summary>
    /// Applying a pending reload here is what makes config edits take effect on the next shot. The
    /// FireScope from BeginFire reaches the Finalizer through __state.
    /// </summary>
    private static void Prefix(ItemEquippable __instance, out FireScope __state)
    {
        Plugin.ApplyPendingConfigReload();
        __state = ShotRewardTracker.BeginFire(__instance);
    }
    /// <summary>
    /// Harmony runs the finalizer whether Fire returns or throws. EndFire picks the exception to
    /// rethrow (null swallows it), and FlushAfterFire runs only after EndFire returns normally.
    /// </summary>
    private static Exception Finalizer(FireScope __state, Exception __exception)
    {
        Exception result = ShotRewardTracker.EndFire(__state, __exception);
        ShotRewardTracker.FlushAfterFire(__state);
        return result;
    }
}

/// <summary>
/// The prefix opens a DamageScope for the incoming bullet data, and the finalizer returns whatever
/// exception EndDamage decides on.
/// </summary>
[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveBulletDamage))]
internal static class BulletDamageRewardPatch
{
    [HarmonyPrefix]
    private static void Prefix(Dam_EnemyDamageBase __instance, pBulletDamageData data, out DamageScope __state) =>
        __state = ShotRewardTracker.BeginDamage(__instance, data);

    [HarmonyFinalizer]
    private static Exception Finalizer(Dam_EnemyDamageBase __instance, DamageScope __state, Exception __exception) =>
        ShotRewardTracker.EndDamage(__instance, __state, __exception);
}

/// <summary>
/// Runs before every state change, so it also acts as a point where pending config reloads get
/// applied.
/// </summary>
[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.DoChangeState))]
internal static class RMBPLAYERStatePatch
{
    [HarmonyPrefix]
    private static void Prefix(eGameStateName nextState)
    {
        try
        {
            Plugin.ApplyPendingConfigReload();
            // Any transition to a state other than InLevel clears the tracker; entering InLevel
            // keeps it.
            if (nextState != eGameStateName.InLevel) ShotRewardTracker.Reset();
        }
        catch (Exception exception) { ShotRewardTracker.Note("state reset skipped: " + exception.GetType().Name); }
    }
}

/// <summary>
/// Same prefix/finalizer bracket as the enemy damage patch, but keyed on the limb and the source
/// agent.
/// </summary>
[HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.BulletDamage))]
internal static class LimbDamageRewardPatch
{
    [HarmonyPrefix]
    private static void Prefix(Dam_EnemyDamageLimb __instance, Agent sourceAgent, out DamageScope __state) =>
        __state = ShotRewardTracker.BeginLimbDamage(__instance, sourceAgent);

    [HarmonyFinalizer]
    private static Exception Finalizer(Dam_EnemyDamageLimb __instance, DamageScope __state, Exception __exception) =>
        ShotRewardTracker.EndLimbDamage(__instance, __state, __exception);
}

internal static class ConfigHotReload
{
    private static FileSystemWatcher _watcher;
    /// <summary>
    /// Flag is 0 or 1. FileSystemWatcher raises events on thread-pool threads, so it is written and
    /// read with Volatile.
    /// </summary>
    private static int _reloadRequested;
    private static int _reloadAttempts;
    private static string _watchedPath = string.Empty;

    internal static string WatchedPath => _watchedPath;

    internal static void Install(ConfigFile config, BepInEx.Logging.ManualLogSource log)
    {
        // Only one watcher ever exists. An install that failed leaves _watcher null, so a later
        // call can try again.
        if (_watcher != null) return;
        try
        {
            string path = config?.ConfigFilePath;
            if (string.IsNullOrEmpty(path))
            {
                log?.LogWarning("[RMBPLAYER][DIAG] config hot reload skipped: config path is unknown.");
                return;
            }

            string directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName) || !Directory.Exists(directory))
            {
                log?.LogWarning("[RMBPLAYER][DIAG] config hot reload skipped: config directory is unavailable.");
                return;
            }

            // The filter is the bare file name with no subdirectories, so only the config file
            // itself raises events.
            var watcher = new FileSystemWatcher(directory, fileName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                IncludeSubdirectories = false
            };
            watcher.Changed += OnConfigFileTouched;
            watcher.Created += OnConfigFileTouched;
            // Renamed, Created and Deleted also request a reload, so a save that replaces the file
            // instead of writing into it is still noticed.
            watcher.Renamed += OnConfigFileTouched;
            watcher.Deleted += OnConfigFileTouched;
            watcher.Error += OnWatcherError;
            // Raising starts only after every handler is attached.
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
            _watchedPath = path;
            log?.LogInfo($"[RMBPLAYER] config hot reload watching {path}; edits apply on the next shot, no restart needed.");
        }
        catch (Exception exception) { log?.LogWarning("[RMBPLAYER][DIAG] config hot reload unavailable: " + exception.GetType().Name); }
    }

    private static void OnConfigFileTouched(object sender, FileSystemEventArgs args)
    {
        // Only the flag is set, so a burst of events from one save collapses into a single reload
        // on the next prefix.
        Volatile.Write(ref _reloadRequested, 1);
    }

    private static void OnWatcherError(object sender, ErrorEventArgs args)
    {
        // A watcher error can mean lost events, so a reload is requested anyway. Logging is
        // wrapped so nothing throws back into the watcher.
        Volatile.Write(ref _reloadRequested, 1);
        try { Plugin.Instance?.Log.LogWarning("[RMBPLAYER][DIAG] config watcher reported " + (args?.GetException()?.GetType().Name) + "; requesting a reload."); }
        catch { }
    }

    internal static bool ApplyIfRequested(ConfigFile config, BepInEx.Logging.ManualLogSource log)
    {
        if (Volatile.Read(ref _reloadRequested) == 0) return false;
        // With no config there is nothing to reload, so the request is dropped instead of being
        // retried forever.
        if (config == null) { Volatile.Write(ref _reloadRequested, 0); return false; }
        try
        {
            config.Reload();
            Volatile.Write(ref _reloadRequested, 0);
            Interlocked.Exchange(ref _reloadAttempts, 0);
            return true;
        }
        catch (Exception exception)
        {
            int attempts = Interlocked.Increment(ref _reloadAttempts);
            // A failed read stays requested, so the next filesystem event retries the
            // reload; after eight failures the request is dropped and the count restarts for the
            // next request.
            if (attempts >= 8) { Volatile.Write(ref _reloadRequested, 0); Interlocked.Exchange(ref _reloadAttempts, 0); }
            // Returning false tells the caller nothing was reloaded, so it logs no reload message.
            log?.LogWarning($"[RMBPLAYER][DIAG] config reload attempt {attempts} failed: {exception.GetType().Name}; retrying on the next event.");
            return false;
        }
    }
}

/// <summary>Optional, fully reflective bridge for EWC's delayed projectile shots.</summary>
internal static class EwcShotBridge
{
    /// <summary>
    /// Matched by name only; the bridge has no compile-time reference to that assembly.
    /// </summary>
    private const string EwcAssemblyName = "ExtraWeaponCustomization";
    private const string ProjectileBaseTypeName = "EWC.CustomWeapon.Properties.Traits.CustomProjectile.Components.EWCProjectileComponentBase";
    private const string ProjectileHitboxTypeName = "EWC.CustomWeapon.Properties.Traits.CustomProjectile.Components.EWCProjectileHitbox";
    /// <summary>
    /// Upper bound on ProjectileScopes entries; when a registration pushes past it, the oldest
    /// links are evicted.
    /// </summary>
    private const int MaxTrackedProjectiles = 2048;
    private static readonly object Sync = new object();
    /// <summary>
    /// Keyed by the projectile's native Il2Cpp pointer, not the managed wrapper, because hits reach
    /// the projectile through a different wrapper object.
    /// </summary>
    private static readonly Dictionary<nint, ProjectileLink> ProjectileScopes = new Dictionary<nint, ProjectileLink>();
    // Native pointers may be reused after an object is destroyed. A sequence number
    // makes eviction ignore stale records for the same address.
    private static readonly Queue<KeyValuePair<nint, long>> EvictionOrder = new Queue<KeyValuePair<nint, long>>();
    /// <summary>
    /// Null results are cached too, so types without a _base field are looked up only once.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo> BaseFieldCache = new Dictionary<Type, FieldInfo>();
    private static readonly HashSet<MethodBase> PatchedMethods = new HashSet<MethodBase>();
    private static Harmony _harmony;
    private static BepInEx.Logging.ManualLogSource _log;
    private static long _nextLink;
    private static int _warningBudget = 8;
    private static bool _watchingAssemblyLoad;

    /// <summary>
    /// Shot stays mutable so that re-initialising the same pointer can rebind it, while Sequence
    /// marks which queued eviction pair belongs to this link.
    /// </summary>
    private sealed class ProjectileLink
    {
        internal FireScope Shot;
        internal readonly long Sequence;
        internal ProjectileLink(FireScope shot, long sequence) { Shot = shot; Sequence = sequence; }
    }

    /// <summary>
    /// Holds the fire scope that was active before the push, so the finalizer can put it back.
    /// </summary>
    internal sealed class ExternalHitScope
    {
        internal readonly FireScope Previous;
        internal ExternalHitScope(FireScope previous) { Previous = previous; }
    }

    internal static void Install(Harmony harmony, BepInEx.Logging.ManualLogSource log)
    {
        _harmony = harmony;
        _log = log;
        bool found = false;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!IsEwcAssembly(assembly)) continue;
            found = true;
            TryInstall(assembly);
        }

        if (!_watchingAssemblyLoad)
        {
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            _watchingAssemblyLoad = true;
        }

        if (!found) _log?.LogInfo("[RMBPLAYER][DIAG] EWC is not loaded yet; reflective projectile bridge is waiting for its assembly.");
    }

    /// <summary>
    /// Clears links and the eviction queue together under Sync, so the queue never refers to links
    /// from before the reset.
    /// </summary>
    internal static void Reset()
    {
        lock (Sync)
        {
            ProjectileScopes.Clear();
            EvictionOrder.Clear();
        }
    }

    private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
        try { if (IsEwcAssembly(args.LoadedAssembly)) TryInstall(args.LoadedAssembly); }
        catch (Exception exception) { Note("EWC assembly-load bridge skipped: " + exception.GetType().Name); }
    }

    private static bool IsEwcAssembly(Assembly assembly)
    {
        // The comparison ignores case, and an assembly whose name cannot be read counts as not
        // EWC.
        try { return assembly != null && string.Equals(assembly.GetName().Name, EwcAssemblyName, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static void TryInstall(Assembly assembly)
    {
        Type baseType = assembly.GetType(ProjectileBaseTypeName, false, false);
        Type hitboxType = assembly.GetType(ProjectileHitboxTypeName, false, false);
        // Init is recognised by having nine parameters with EWC.Utils.HitData eighth; the first
        // method that matches is used.
        MethodInfo init = FindMethod(baseType, "Init", method =>
        {
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 9 && parameters[7].ParameterType.FullName == "EWC.Utils.HitData";
        });
        // BulletHit is matched by a single parameter whose simple type name is IDamageable,
        // without checking its namespace.
        MethodInfo hit = FindMethod(hitboxType, "BulletHit", method =>
        {
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 1 && parameters[0].ParameterType.Name == "IDamageable";
        });

        int patchedHooks = 0;
        if (init != null && Patch(init, null, Method(nameof(ProjectileInitPostfix)), null)) patchedHooks++;
        if (hit != null && Patch(hit, Method(nameof(ProjectileHitPrefix)), null, Method(nameof(ProjectileHitFinalizer)))) patchedHooks++;
        if (baseType != null)
        {
            foreach (MethodInfo method in baseType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Cleanup hooks attach only to parameterless OnDisable and OnDestroy declared
                // directly on the projectile base type.
                if ((method.Name == "OnDisable" || method.Name == "OnDestroy") && method.GetParameters().Length == 0 &&
                    Patch(method, null, Method(nameof(ProjectileCleanupPostfix)), null)) patchedHooks++;
            }
        }

        // Subtracting two removes the Init and BulletHit hooks from the count, leaving the number
        // of cleanup hooks.
        if (init != null && hit != null) _log?.LogInfo($"[RMBPLAYER][DIAG] EWC delayed-projectile bridge installed: Init={init.Name};hit={hit.Name};cleanupHooks={patchedHooks - 2}.");
        else Note($"EWC bridge signature not found: projectileInit={init != null};delayedHit={hit != null}.");
    }

    private static MethodInfo FindMethod(Type type, string name, Predicate<MethodInfo> matches)
    {
        if (type == null) return null;
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            if (method.Name == name && matches(method)) return method;
        return null;
    }

    private static MethodInfo Method(string name)
    {
        return typeof(EwcShotBridge).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
    }

    private static bool Patch(MethodBase original, MethodInfo prefix, MethodInfo postfix, MethodInfo finalizer)
    {
        // Returns true only when this call applied the patch. It claims the method first, the same
        // way WeaponFireScopePatch does.
        if (original == null || _harmony == null) return false;
        lock (PatchedMethods)
        {
            if (!PatchedMethods.Add(original)) return false;
        }

        try
        {
            _harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(prefix),
                postfix == null ? null : new HarmonyMethod(postfix),
                null,
                finalizer == null ? null : new HarmonyMethod(finalizer));
            return true;
        }
        catch (Exception exception)
        {
            lock (PatchedMethods) PatchedMethods.Remove(original);
            Note("EWC patch failed for " + original.DeclaringType?.Name + "." + original.Name + ": " + exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Links a projectile only while a local-player weapon Fire is in progress. A projectile
    /// initialised outside a Fire call stays unlinked, and its hits get no scope.
    /// </summary>
    private static void ProjectileInitPostfix(object __instance)
    {
        try
        {
            FireScope shot = ShotRewardTracker.ActiveFire;
            if (shot == null || !shot.IsLocalPlayer || !shot.IsWeapon || shot.WeaponPointer == IntPtr.Zero || __instance == null) return;
            if (!(__instance is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase native) || native.Pointer == IntPtr.Zero) return;
            lock (Sync)
            {
                nint pointer = native.Pointer;
                // A pointer that is already linked just gets the new shot; it receives no new
                // sequence or queue entry.
                if (ProjectileScopes.TryGetValue(pointer, out ProjectileLink existing))
                {
                    existing.Shot = shot;
                    return;
                }

                long sequence = Interlocked.Increment(ref _nextLink);
                ProjectileScopes[pointer] = new ProjectileLink(shot, sequence);
                EvictionOrder.Enqueue(new KeyValuePair<nint, long>(pointer, sequence));
                // For example, at 2049 links the oldest pairs are dequeued, skipping stale ones
                // whose sequence no longer matches, until one live link is removed and the count
                // is back to 2048.
                while (ProjectileScopes.Count > MaxTrackedProjectiles && EvictionOrder.Count > 0)
                {
                    KeyValuePair<nint, long> oldest = EvictionOrder.Dequeue();
                    if (ProjectileScopes.TryGetValue(oldest.Key, out ProjectileLink candidate) && candidate.Sequence == oldest.Value)
                        ProjectileScopes.Remove(oldest.Key);
                }
                // Cleanup removes links but not their queued pairs, so while the map stays under
                // the cap the stale pairs are compacted away once the queue is twice the cap.
                if (EvictionOrder.Count > 2 * MaxTrackedProjectiles)
                {
                    // Compaction keeps only the pairs that still match a live link, in their
                    // original order.
                    KeyValuePair<nint, long>[] queued = EvictionOrder.ToArray();
                    EvictionOrder.Clear();
                    foreach (KeyValuePair<nint, long> pair in queued)
                        if (ProjectileScopes.TryGetValue(pair.Key, out ProjectileLink live) && live.Sequence == pair.Value) EvictionOrder.Enqueue(pair);
                }
            }
        }
        catch (Exception exception) { Note("EWC projectile registration skipped: " + exception.GetType().Name); }
    }

    /// <summary>
    /// The hitbox reaches its projectile through the _base field. If that projectile is linked, its
    /// shot becomes the active fire for the duration of BulletHit.
    /// </summary>
    private static void ProjectileHitPrefix(object __instance, out ExternalHitScope __state)
    {
        __state = null;
        try
        {
            if (__instance == null) return;
            FieldInfo field = GetBaseField(__instance.GetType());
            if (field == null || !(field.GetValue(__instance) is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase native) || native.Pointer == IntPtr.Zero) return;
            FireScope shot;
            lock (Sync) { if (!ProjectileScopes.TryGetValue(native.Pointer, out ProjectileLink link)) return; shot = link.Shot; }
            if (shot == null) return;
            // PushExternalFire returns the scope it replaced, which is kept for the finalizer.
            __state = new ExternalHitScope(ShotRewardTracker.PushExternalFire(shot));
        }
        catch (Exception exception) { Note("EWC delayed hit scope skipped: " + exception.GetType().Name); }
    }

    private static Exception ProjectileHitFinalizer(ExternalHitScope __state, Exception __exception)
    {
        // Restoring in a finalizer means the previous scope comes back even when BulletHit throws.
        // The original exception is returned unchanged.
        try { if (__state != null) ShotRewardTracker.RestoreExternalFire(__state.Previous); }
        catch (Exception exception) { Note("EWC delayed hit scope restore skipped: " + exception.GetType().Name); }
        return __exception;
    }

    private static void ProjectileCleanupPostfix(object __instance)
    {
        try
        {
            if (!(__instance is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase native)) return;
            // Only the link is removed. Its queued pair goes stale and is later skipped or
            // compacted by the Init postfix.
            lock (Sync) ProjectileScopes.Remove(native.Pointer);
        }
        catch (Exception exception) { Note("EWC projectile cleanup skipped: " + exception.GetType().Name); }
    }

    private static FieldInfo GetBaseField(Type type)
    {
        lock (Sync)
        {
            if (BaseFieldCache.TryGetValue(type, out FieldInfo cached)) return cached;
            FieldInfo found = type.GetField("_base", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            BaseFieldCache[type] = found;
            return found;
        }
    }

    private static void Note(string message)
    {
        // Only the first eight notes are logged; later ones are dropped silently.
        if (_warningBudget-- > 0) _log?.LogWarning("[RMBPLAYER][DIAG] " + message);
    }
}
}
