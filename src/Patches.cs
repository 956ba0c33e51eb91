/*
 * Tracks which local player's shot causes each enemy damage event, using Harmony prefix and
 * finalizer pairs. Each patched weapon Fire(bool) call pushes a FireScope onto a per-thread stack
 * and pops it when the call ends. The bullet and limb damage patches record the scope on top of
 * that stack, along with the enemy's health and weakspot state, before the game applies the
 * damage. An optional reflective bridge to the ExtraWeaponCustomization assembly ties each
 * projectile to the scope that was active when it was created. When that projectile hits something
 * later, the bridge makes its scope active again for the duration of the hit. Leaving the level
 * state clears the tracked state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Agents;
using BepInEx.Logging;
using HarmonyLib;
using Gear;
using Player;

namespace SelroTra.RMBPLAYER
{
    /// <summary>
    /// One entry in the stack of Fire calls that are in progress; Previous points to the entry that
    /// was on top when this one was created, so nested Fire calls unwind in order.
    /// </summary>
    internal sealed class FireScope
    {
        internal readonly FireScope Previous;
        internal long ShotId;
        internal IntPtr WeaponPointer;
        internal IntPtr ShooterPointer;
        internal ItemEquippable Weapon;
        internal PlayerAgent Shooter;
        internal WeaponSlot Slot;
        internal uint ArchetypeId;
        internal string ArchetypeName;
        internal string PublicName;
        internal bool IsLocalPlayer;
        internal bool IsWeapon;
        /// <summary>
        /// Each scope gets its own gate instance, so state kept in the gate belongs to exactly one
        /// Fire call.
        /// </summary>
        internal readonly ShotRewardGate RewardGate = new ShotRewardGate();

        internal FireScope(FireScope previous)
        {
            Previous = previous;
        }
    }

    /// <summary>
    /// Snapshot taken by a damage prefix before the game method runs; the finalizer receives the
    /// same object through Harmony's __state.
    /// </summary>
    internal sealed class DamageScope
    {
        internal IntPtr EnemyPointer;
        internal IntPtr ShooterPointer;
        internal float HealthBefore;
        internal bool LocalPlayerSource;
        internal bool LimbObserved;
        internal bool Weakspot;
        /// <summary>
        /// The fire scope on top of the stack when damage began, or null if no patched Fire call
        /// was running on this thread.
        /// </summary>
        internal FireScope Shot;
    }

    internal static partial class ShotRewardTracker
    {
        /// <summary>
        /// ThreadStatic gives every thread its own stack top, so a Fire call in progress on one
        /// thread is invisible to damage handled on another, and every read or write here touches
        /// only the calling thread's value.
        /// </summary>
        [ThreadStatic]
        private static FireScope _activeFire;
        private static long _nextShotId;

        internal static FireScope ActiveFire
        {
            get { return _activeFire; }
        }

        /// <summary>
        /// Makes an outside scope current without linking it through Previous; the caller must keep
        /// the returned value and pass it to RestoreExternalFire, because EndFire will not unwind
        /// this push.
        /// </summary>
        internal static FireScope PushExternalFire(FireScope scope)
        {
            var previous = _activeFire;
            _activeFire = scope;
            return previous;
        }

        internal static void RestoreExternalFire(FireScope previous)
        {
            _activeFire = previous;
        }

        /// <summary>
        /// Pops only when the given scope is still on top; if something else is current, the stack
        /// is left untouched rather than cut off. Returning the incoming exception unchanged lets
        /// Harmony rethrow the original error, or nothing when it was null.
        /// </summary>
        internal static Exception EndFire(FireScope scope, Exception error)
        {
            try
            {
                if (ReferenceEquals(_activeFire, scope))
                {
                    // With a null scope and an empty stack ReferenceEquals(null, null) is true, so
                    // this just writes null again.
                    _activeFire = scope != null ? scope.Previous : null;
                }
            }
            catch (Exception restoreError)
            {
                Note("fire scope cleanup skipped: " + restoreError.GetType().Name);
            }

            return error;
        }

        /// <summary>
        /// Always returns a scope, never null; when the source is not a local player,
        /// LocalPlayerSource stays false and only Shot is set.
        /// </summary>
        internal static DamageScope BeginDamage(Dam_EnemyDamageBase enemy, pBulletDamageData data)
        {
            // Shot is captured before the try, so it is recorded even when the source lookup below
            // fails.
            var context = new DamageScope { Shot = _activeFire };
            try
            {
                Agent sourceAgent = null;
                data.source.TryGet(out sourceAgent);
                var shooter = sourceAgent != null ? sourceAgent.TryCast<PlayerAgent>() : null;
                if (shooter == null || shooter.Owner == null || !shooter.Owner.IsLocal)
                {
                    return context;
                }

                context.LocalPlayerSource = true;
                context.ShooterPointer = shooter.Pointer;
                if (enemy == null)
                {
                    return context;
                }

                context.EnemyPointer = enemy.Pointer;
                // Read in the prefix, so this is the enemy's health before this bullet's damage is
                // applied.
                context.HealthBefore = enemy.Health;
                int limbId = data.limbID;
                var limbs = enemy.DamageLimbs;
                // A limb index outside the array, for example -1 or equal to Length, skips the
                // limb data and leaves LimbObserved false.
                if (limbs != null && limbId >= 0 && limbId < limbs.Length)
                {
                    var limb = limbs[limbId];
                    if (limb != null)
                    {
                        context.LimbObserved = true;
                        context.Weakspot = limb.m_type == eLimbDamageType.Weakspot;
                    }
                }
            }
            catch (Exception error)
            {
                Note("damage capture skipped: " + error.GetType().Name);
            }

            return context;
        }

        /// <summary>
        /// Limb counterpart of BeginDamage; the limb is known directly, so LimbObserved is true
        /// whenever an enemy base is found.
        /// </summary>
        internal static DamageScope BeginLimbDamage(Dam_EnemyDamageLimb limb,
            Agents.Agent sourceAgent)
        {
            var context = new DamageScope { Shot = _activeFire };
            try
            {
                var shooter = sourceAgent != null ? sourceAgent.TryCast<PlayerAgent>() : null;
                if (shooter == null || shooter.Owner == null || !shooter.Owner.IsLocal
                    || limb == null)
                {
                    return context;
                }

                context.LocalPlayerSource = true;
                context.ShooterPointer = shooter.Pointer;
                var enemy = limb.m_base;
                if (enemy == null)
                {
                    return context;
                }

                context.EnemyPointer = enemy.Pointer;
                context.HealthBefore = enemy.Health;
                context.LimbObserved = true;
                context.Weakspot = limb.m_type == eLimbDamageType.Weakspot;
            }
            catch (Exception error)
            {
                Note("limb damage capture skipped: " + error.GetType().Name);
            }

            return context;
        }

        /// <summary>
        /// Finds the owning enemy through the limb, then hands off to the shared EndDamage path; if
        /// that lookup throws, enemy stays null and EndDamage still runs with the scope.
        /// </summary>
        internal static Exception EndLimbDamage(Dam_EnemyDamageLimb limb,
            DamageScope scope, Exception error)
        {
            Dam_EnemyDamageBase enemy = null;
            try
            {
                enemy = limb != null ? limb.m_base : null;
            }
            catch (Exception readError)
            {
                Note("limb base lookup skipped: " + readError.GetType().Name);
            }

            return EndDamage(enemy, scope, error);
        }

        /// <summary>
        /// Clears only the calling thread's stack top, because _activeFire is thread-static; the
        /// shared weapon set and the projectile bridge are cleared for all threads.
        /// </summary>
        internal static void Reset()
        {
            _activeFire = null;
            ReportedWeaponIds.Clear();
            EwcShotBridge.Reset();
        }

        /// <summary>
        /// Logs one line per method this Harmony instance has patched, with counts of its prefixes,
        /// postfixes and finalizers.
        /// </summary>
        internal static void LogPatchReceipts(Harmony harmony, ManualLogSource log)
        {
            foreach (var method in harmony.GetPatchedMethods())
            {
                var info = Harmony.GetPatchInfo(method);
                log.LogInfo($"[RMBPLAYER][DIAG] patch {method.DeclaringType.Name}." +
                    $"{method.Name}: pre={info.Prefixes.Count},post={info.Postfixes.Count}," +
                    $"final={info.Finalizers.Count}");
            }
        }

        /// <summary>
        /// GearStandard maps to Primary and GearSpecial to Secondary; every other slot maps to
        /// Other.
        /// </summary>
        private static WeaponSlot ToWeaponSlot(InventorySlot slot)
        {
            if (slot == InventorySlot.GearStandard) return WeaponSlot.Primary;
            if (slot == InventorySlot.GearSpecial) return WeaponSlot.Secondary;
            return WeaponSlot.Other;
        }

        private static readonly HashSet<uint> ReportedWeaponIds = new HashSet<uint>();
        /// <summary>
        /// Caps warnings at 12 for the whole process; Reset does not restore this budget.
        /// </summary>
        private static int _warningBudget = 12;

        private static void Note(string message)
        {
            // Post-decrement means values 12 down to 1 pass the check, so exactly 12 messages get
            // logged.
            if (_warningBudget-- > 0) Plugin.Instance?.Log.LogWarning("[RMBPLAYER][DIAG] " + message);
        }
    }

    /// <summary>
    /// Finds every concrete BulletWeapon subtype, both in assemblies already loaded and in
    /// assemblies loaded later. Each type's own Fire(bool) gets a prefix that opens a FireScope and
    /// a finalizer that closes it.
    /// </summary>
    internal static class WeaponFireScopePatch
    {
        private static readonly object PatchLock = new object();
        /// <summary>
        /// Records originals already patched or being patched; it is guarded by PatchLock because
        /// AssemblyLoad can fire on other threads.
        /// </summary>
        private static readonly HashSet<MethodBase> PatchedMethods = new HashSet<MethodBase>();
        private static Harmony _harmony;
        private static bool _watchingAssemblyLoad;

        /// <summary>
        /// Calling this again re-scans every assembly, but the flag keeps the load handler
        /// subscribed only once, and PatchedMethods stops a duplicate patch.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            _harmony = harmony;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                PatchAssembly(assembly);
            }

            if (!_watchingAssemblyLoad)
            {
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                _watchingAssemblyLoad = true;
            }
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            try
            {
                PatchAssembly(args.LoadedAssembly);
            }
            catch (Exception error)
            {
                Plugin.Instance?.Log.LogWarning("[RMBPLAYER][DIAG] late weapon scan skipped: " +
                    error.GetType().Name);
            }
        }


        /// <summary>
        /// ReflectionTypeLoadException still provides the types that did load, with null entries
        /// for the rest, which the loop skips; any other failure skips the assembly.
        /// </summary>
        private static void PatchAssembly(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException error) { types = error.Types; }
            catch { return; }

            foreach (var type in types)
            {
                if (type == null || type.IsAbstract || !typeof(BulletWeapon).IsAssignableFrom(type)) continue;
                PatchFire(type);
            }
        }

        private static void PatchFire(Type type)
        {
            MethodInfo original;
            // DeclaredMethod only finds a Fire(bool) declared on this exact type, so a subtype
            // that inherits Fire without overriding it returns null and is skipped.
            try { original = AccessTools.DeclaredMethod(type, "Fire", new Type[] { typeof(bool) }); }
            catch { return; }
            if (original == null) return;
            lock (PatchLock)
            {
                // The set is claimed before patching, so two threads scanning the same type cannot
                // both patch it.
                if (!PatchedMethods.Add(original))
                {
                    return;
                }
            }

            try
            {
                var prefix = typeof(WeaponFireScopePatch).GetMethod(nameof(Prefix),
                    BindingFlags.NonPublic | BindingFlags.Static);
                var finalizer = typeof(WeaponFireScopePatch).GetMethod(nameof(Finalizer),
                    BindingFlags.NonPublic | BindingFlags.Static);
                _harmony.Patch(original, prefix: new HarmonyMethod(prefix),
                    finalizer: new HarmonyMethod(finalizer));
                var plugin = Plugin.Instance;
                if (plugin != null) plugin.Log.LogInfo("[RMBPLAYER][DIAG] Fire scope patched: " +
                    type.FullName + ".Fire(bool).");
            }
            catch (Exception error)
            {
                lock (PatchLock)
                {
                    // Releases the claim after a failed patch, so a later scan can try this method
                    // again.
                    PatchedMethods.Remove(original);
                }
                var plugin = Plugin.Instance;
                if (plugin != null) plugin.Log.LogWarning("[RMBPLAYER][DIAG] Fire patch skipped: " +
                    type.FullName + "; " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Harmony hands __state from this prefix to the finalizer for the same call.
        /// </summary>
        private static void Prefix(ItemEquippable __instance, out FireScope __state)
        {
            __state = ShotRewardTracker.BeginFire(__instance);
        }

        /// <summary>
        /// The finalizer runs even when Fire throws, so the scope is always popped from the stack.
        /// </summary>
        private static Exception Finalizer(FireScope __state, Exception __exception)
        {
            return ShotRewardTracker.EndFire(__state, __exception);
        }
    }


    /// <summary>
    /// Wraps enemy bullet damage so the shooter, the enemy's health and the weakspot state are
    /// captured before the damage and handled after it.
    /// </summary>
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveBulletDamage))]
    internal static class BulletDamageRewardPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Dam_EnemyDamageBase __instance,
            pBulletDamageData data, out DamageScope __state)
        {
            __state = ShotRewardTracker.BeginDamage(__instance, data);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_EnemyDamageBase __instance,
            DamageScope __state, Exception __exception)
        {
            return ShotRewardTracker.EndDamage(__instance, __state, __exception);
        }
    }


    /// <summary>
    /// Runs before every game-state change; any target other than InLevel drops the tracked state
    /// on the thread making the change.
    /// </summary>
    [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.DoChangeState))]
    internal static class RMBPLAYERStatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(eGameStateName nextState)
        {
            if (nextState != eGameStateName.InLevel)
            {
                ShotRewardTracker.Reset();
            }
        }
    }

    /// <summary>
    /// Same begin/end pairing for damage dealt through a limb, where the source agent is passed in
    /// directly.
    /// </summary>
    [HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(
        Dam_EnemyDamageLimb.BulletDamage))]
    internal static class LimbDamageRewardPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Dam_EnemyDamageLimb __instance,
            Agents.Agent sourceAgent, out DamageScope __state)
        {
            __state = ShotRewardTracker.BeginLimbDamage(__instance, sourceAgent);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_EnemyDamageLimb __instance,
            DamageScope __state, Exception __exception)
        {
            return ShotRewardTracker.EndLimbDamage(__instance, __state, __exception);
        }
    }

    /// <summary>
    /// Links ExtraWeaponCustomization projectiles to the shot that created them, using only names
    /// and reflection. Init registers the projectile's native pointer with the active FireScope. A
    /// later BulletHit on a hitbox looks up that pointer through the hitbox's _base field and makes
    /// the scope current around the hit. OnDisable and OnDestroy remove the link.
    /// </summary>
    internal static class EwcShotBridge
    {
        private const string EwcAssemblyName = "ExtraWeaponCustomization";
        private const string ProjectileBaseTypeName =
            "EWC.CustomWeapon.Properties.Traits.CustomProjectile.Components.EWCProjectileComponentBase";
        private const string ProjectileHitboxTypeName =
            "EWC.CustomWeapon.Properties.Traits.CustomProjectile.Components.EWCProjectileHitbox";
        /// <summary>
        /// Upper bound on live links; older registrations are evicted first once it is exceeded.
        /// </summary>
        private const int MaxTrackedProjectiles = 2048;
        private static readonly object Sync = new object();
        private static readonly Dictionary<IntPtr, ProjectileLink> ProjectileScopes =
            new Dictionary<IntPtr, ProjectileLink>();
        /// <summary>
        /// Pointer and sequence pairs in the order they were registered; the sequence lets eviction
        /// tell the current registration apart from an older one for the same pointer.
        /// </summary>
        private static readonly Queue<KeyValuePair<IntPtr, long>> EvictionOrder =
            new Queue<KeyValuePair<IntPtr, long>>();
        /// <summary>
        /// Cache of the _base field per hitbox type, including null results.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> BaseFieldCache =
            new Dictionary<Type, FieldInfo>();
        private static readonly HashSet<MethodBase> PatchedMethods =
            new HashSet<MethodBase>();
        private static Harmony _harmony;
        private static ManualLogSource _log;
        private static long _nextLink;
        private static bool _watchingAssemblyLoad;
        private static int _warningBudget = 8;

        /// <summary>
        /// Works when the assembly is already loaded and when it is loaded later; if it never
        /// loads, nothing is patched.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;
            bool found = false;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (IsEwcAssembly(assembly))
                {
                    found = true;
                    TryInstall(assembly);
                }
            }

            if (!_watchingAssemblyLoad)
            {
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                _watchingAssemblyLoad = true;
            }
            if (!found)
            {
                _log?.LogInfo("[RMBPLAYER][DIAG] EWC is not loaded yet; reflective projectile bridge is waiting for its assembly.");
            }
        }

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
            try
            {
                if (IsEwcAssembly(args.LoadedAssembly))
                {
                    TryInstall(args.LoadedAssembly);
                }
            }
            catch (Exception error)
            {
                Note("EWC assembly-load bridge skipped: " + error.GetType().Name);
            }
        }

        private static bool IsEwcAssembly(Assembly assembly)
        {
            // The assembly name is compared ordinally and ignoring case; if reading the name
            // throws, the assembly counts as not a match.
            try { return assembly != null && string.Equals(
                assembly.GetName().Name, EwcAssemblyName,
                StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private static void TryInstall(Assembly assembly)
        {
            Type baseType = assembly.GetType(ProjectileBaseTypeName, false, false);
            Type hitboxType = assembly.GetType(ProjectileHitboxTypeName, false, false);
            // Init is picked by shape rather than by name alone: exactly 9 parameters, with
            // EWC.Utils.HitData in the eighth position.
            MethodInfo init = FindMethod(baseType, "Init", method =>
            {
                var parameters = method.GetParameters();
                return parameters.Length == 9
                    && parameters[7].ParameterType.FullName == "EWC.Utils.HitData";
            });
            MethodInfo delayedHit = FindMethod(hitboxType, "BulletHit", method =>
            {
                var parameters = method.GetParameters();
                return parameters.Length == 1 && parameters[0].ParameterType.Name == "IDamageable";
            });
            int patchedHooks = 0;
            if (init != null && Patch(init, null, Method(
                nameof(ProjectileInitPostfix)), null)) patchedHooks++;
            if (delayedHit != null && Patch(delayedHit,
                Method(nameof(ProjectileHitPrefix)), null,
                Method(nameof(ProjectileHitFinalizer))))
            {
                patchedHooks++;
            }
            if (baseType != null)
            {
                // DeclaredOnly limits the cleanup hooks to OnDisable and OnDestroy declared on the
                // base type itself, with no parameters.
                foreach (var method in baseType.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly))
                {
                    if ((method.Name == "OnDisable" || method.Name == "OnDestroy")
                        && method.GetParameters().Length == 0
                        && Patch(method, null, Method(nameof(ProjectileCleanupPostfix)), null))
                    {
                        patchedHooks++;
                    }
                }
            }

            if (init != null && delayedHit != null)
            {
                // Subtracting 2 removes the Init and BulletHit hooks from the count, leaving the
                // number of cleanup hooks.
                _log?.LogInfo("[RMBPLAYER][DIAG] EWC delayed-projectile bridge installed: Init=" +
                    init.Name + ";hit=" + delayedHit.Name + ";cleanupHooks=" +
                    (patchedHooks - 2) + ".");
            }
            else Note($"EWC bridge signature not found: projectileInit={init != null};delayedHit=" +
                $"{delayedHit != null}.");
        }

        /// <summary>
        /// Returns the first method with this name that the predicate accepts; a null type yields
        /// null.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, Predicate<MethodInfo> matches)
        {
            if (type == null) return null;
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance | BindingFlags.Static))
            {
                if (method.Name == name && matches(method)) return method;
            }
            return null;
        }

        private static MethodInfo Method(string name)
        {
            return typeof(EwcShotBridge).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        /// <summary>
        /// Same claim-then-patch pattern as the weapon patch, with the set used as its own lock;
        /// returns true only if this call applied the patch.
        /// </summary>
        private static bool Patch(MethodBase original, MethodInfo prefix,
            MethodInfo postfix, MethodInfo finalizer)
        {
            if (original == null || _harmony == null) return false;
            lock (PatchedMethods) { if (!PatchedMethods.Add(original)) return false; }
            try
            {
                _harmony.Patch(original,
                    prefix != null ? new HarmonyMethod(prefix) : null,
                    postfix != null ? new HarmonyMethod(postfix) : null,
                    null,
                    finalizer != null ? new HarmonyMethod(finalizer) : null);
                return true;
            }
            catch (Exception error)
            {
                lock (PatchedMethods) { PatchedMethods.Remove(original); }
                Note("EWC patch failed for " + original.DeclaringType?.Name + "." +
                    original.Name + ": " + error.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Registers only projectiles created during a local player's weapon Fire call on this
        /// thread; any other Init leaves the map untouched.
        /// </summary>
        private static void ProjectileInitPostfix(object __instance)
        {
            try
            {
                var shot = ShotRewardTracker.ActiveFire;
                if (shot == null || !shot.IsLocalPlayer || !shot.IsWeapon
                    || shot.WeaponPointer == IntPtr.Zero || __instance == null)
                {
                    return;
                }
                var il2CppObject = __instance as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
                if (il2CppObject == null || il2CppObject.Pointer == IntPtr.Zero) return;
                lock (Sync)
                {
                    nint pointer = il2CppObject.Pointer;
                    ProjectileLink existing;
                    // A pointer that is already registered keeps its sequence and queue position
                    // and only gets the new shot.
                    if (ProjectileScopes.TryGetValue(pointer, out existing))
                    {
                        existing.Shot = shot;
                        return;
                    }

                    long sequence = Interlocked.Increment(ref _nextLink);
                    ProjectileScopes[pointer] = new ProjectileLink(shot, sequence);
                    EvictionOrder.Enqueue(
                        new KeyValuePair<nint, long>(pointer, sequence));
                    // Example: with 2049 links, the oldest pair is dequeued; it is removed only if
                    // its sequence still matches, so a pair left by an earlier registration of a
                    // reused pointer cannot remove the newer link.
                    while (ProjectileScopes.Count > MaxTrackedProjectiles && EvictionOrder.Count > 0)
                    {
                        var oldest = EvictionOrder.Dequeue();
                        ProjectileLink current;
                        if (ProjectileScopes.TryGetValue(oldest.Key, out current)
                            && current.Sequence == oldest.Value)
                        {
                            ProjectileScopes.Remove(oldest.Key);
                        }
                    }
                    // Cleanup removes links but not their queued pairs, so while the map stays
                    // under the cap the stale pairs are compacted away once the queue is twice
                    // the cap.
                    if (EvictionOrder.Count > 2 * MaxTrackedProjectiles)
                    {
                        var queued = EvictionOrder.ToArray();
                        EvictionOrder.Clear();
                        foreach (var pair in queued)
                        {
                            ProjectileLink live;
                            if (ProjectileScopes.TryGetValue(pair.Key, out live) && live.Sequence == pair.Value)
                                EvictionOrder.Enqueue(pair);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                Note("EWC projectile registration skipped: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// __state stays null unless a scope was pushed, so the finalizer restores only what this
        /// prefix changed.
        /// </summary>
        private static void ProjectileHitPrefix(object __instance, out ExternalHitScope __state)
        {
            __state = null;
            try
            {
                if (__instance == null) return;
                // The hitbox reaches its projectile through a _base field; a type without one gets
                // no scope.
                FieldInfo baseField = GetBaseField(__instance.GetType());
                if (baseField == null) return;
                var projectileObject = baseField.GetValue(__instance)
                    as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
                if (projectileObject == null || projectileObject.Pointer == IntPtr.Zero) return;
                FireScope runtimeShot;
                lock (Sync)
                {
                    ProjectileLink link;
                    if (!ProjectileScopes.TryGetValue(projectileObject.Pointer, out link)) return;
                    runtimeShot = link.Shot;
                }
                if (runtimeShot == null) return;
                // Makes the projectile's original shot current on this thread, so damage patches
                // that run inside BulletHit see it as their Shot.
                __state = new ExternalHitScope(
                    ShotRewardTracker.PushExternalFire(runtimeShot));
            }
            catch (Exception error)
            {
                Note("EWC delayed hit scope skipped: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Restores the saved top even when BulletHit throws, then passes the original exception on
        /// unchanged.
        /// </summary>
        private static Exception ProjectileHitFinalizer(ExternalHitScope __state,
            Exception __exception)
        {
            try { if (__state != null) ShotRewardTracker.RestoreExternalFire(__state.Previous); }
            catch (Exception restoreError)
            {
                Note("EWC delayed hit scope restore skipped: " + restoreError.GetType().Name);
            }
            return __exception;
        }

        /// <summary>
        /// Removes the link but leaves its queued pair; eviction and compaction later discard it
        /// because the pointer or sequence no longer matches.
        /// </summary>
        private static void ProjectileCleanupPostfix(object __instance)
        {
            try
            {
                var il2CppObject = __instance as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
                if (il2CppObject == null) return;
                lock (Sync) { ProjectileScopes.Remove(il2CppObject.Pointer); }
            }
            catch (Exception error)
            {
                Note("EWC projectile cleanup skipped: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Storing null results too means types without _base are only searched once; Sync
        /// serializes access to the dictionary.
        /// </summary>
        private static FieldInfo GetBaseField(Type type)
        {
            lock (Sync)
            {
                FieldInfo result;
                if (BaseFieldCache.TryGetValue(type, out result)) return result;
                FieldInfo candidate = type.GetField("_base",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                BaseFieldCache[type] = candidate;
                return candidate;
            }
        }

        /// <summary>
        /// Holds the stack top that was in place before a delayed hit pushed its shot.
        /// </summary>
        internal sealed class ExternalHitScope
        {
            internal readonly FireScope Previous;
            internal ExternalHitScope(FireScope previous) { Previous = previous; }
        }

        /// <summary>
        /// Shot can be replaced when a pointer registers again; Sequence marks which registration a
        /// queued pair belongs to.
        /// </summary>
        private sealed class ProjectileLink
        {
            internal FireScope Shot;
            internal readonly long Sequence;
            internal ProjectileLink(FireScope shot, long sequence)
            {
                Shot = shot; Sequence = sequence;
            }
        }

        private static void Note(string message)
        {
            // Separate budget of 8 warnings for the bridge, counted the same way as in the
            // tracker.
            if (_warningBudget-- > 0) _log?.LogWarning("[RMBPLAYER][DIAG] " + message);
        }
    }
}
