using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Agents;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;

namespace SelroTra.RMBPLAYER;

/// <summary>
/// Previous links scopes into a per-thread stack of nested fires.
/// </summary>
internal sealed class FireScope
{
    internal readonly FireScope? Previous;

    internal readonly ShotRewardGate RewardGate = new ShotRewardGate();

    internal long ShotId;

    internal nint WeaponPointer;

    internal nint ShooterPointer;

    internal ItemEquippable? Weapon;

    internal PlayerAgent? Shooter;

    internal WeaponSlot Slot;

    internal uint ArchetypeId;

    internal string? ArchetypeName;

    internal string? PublicName;

    internal bool IsLocalPlayer;

    internal bool IsWeapon;

    internal bool RefundPending;

    internal int RefundAttempts;

    internal long HoldTimestamp;

    internal bool RefundApplied;

    internal int AppliedClip;

    internal long WatchUntil;

    internal FireScope(FireScope? previous)
    {
        Previous = previous;
    }
}

internal sealed class DamageScope
{
    internal nint EnemyPointer;
    internal nint ShooterPointer;
    internal float HealthBefore;
    internal bool LocalPlayerSource;
    internal bool LimbObserved;
    internal bool Weakspot;
    internal FireScope? Shot;
}

internal static partial class ShotRewardTracker
{
    /// <summary>
    /// Each thread has its own active scope, so a scope pushed on one thread is invisible to
    /// another.
    /// </summary>
    [ThreadStatic]
    private static FireScope? _activeFire;

    internal static FireScope? ActiveFire => _activeFire;

    private static readonly HashSet<uint> ReportedWeaponIds = new();
    private static int _warningBudget = 12;
    private static long _nextShotId;

    // Refunds carried past the close of their fire scope. Keyed by the exact native
    // weapon pointer so a later shot cannot inherit an earlier shot's identity.
    private static readonly object PendingLock = new();
    private static readonly Dictionary<nint, FireScope> PendingRefunds = new();
    private const int MaxPendingRefunds = 64;
    private const int MaxRefundAttempts = 16;
    // Bounds how long a refund may wait for room in the magazine; past this the
    // refund is dropped and a warning logged, so a run that never reloads cannot
    // grow the table without limit.
    private const double MaxHoldMilliseconds = 15000d;
    // How long after an applied refund the clip is watched for the weapon
    // rewriting it, and therefore for the restore to be repeated.
    private const double WatchMilliseconds = 5000d;

    private static int _fireDepth;

    // Swaps the calling thread's active fire scope with `scope` and returns
    // whatever was there so the caller can restore it in a finally.
    internal static FireScope? PushExternalFire(FireScope scope)
    {
        FireScope? previous = _activeFire;
        _activeFire = scope;
        return previous;
    }

    internal static void RestoreExternalFire(FireScope? previous)
    {
        _activeFire = previous;
    }

    // Opens the shot's scope on this thread and captures the weapon and its shooter. The scope is
    // pushed before anything is read, so a failed read still hands EndFire a scope to close.
    internal static FireScope BeginFire(ItemEquippable? weapon)
    {
        var scope = new FireScope(_activeFire) { ShotId = Interlocked.Increment(ref _nextShotId) };
        _activeFire = scope;
        _fireDepth++;
        try
        {
            if (weapon == null) return scope;
            scope.Weapon = weapon;
            scope.WeaponPointer = weapon.Pointer;
            scope.IsWeapon = weapon.TryCast<Gear.BulletWeapon>() != null;
            scope.Slot = ToWeaponSlot(weapon.InventorySlot);
            scope.ArchetypeId = weapon.ArchetypeID;
            scope.ArchetypeName = weapon.ArchetypeName;
            scope.PublicName = weapon.PublicName;
            PlayerAgent? shooter = weapon.Owner;
            if (shooter == null) return scope;
            scope.Shooter = shooter;
            scope.ShooterPointer = shooter.Pointer;
            scope.IsLocalPlayer = shooter.Owner != null && shooter.Owner.IsLocal;
            // Each archetype the local player fires is logged once, so a user can copy its ID into
            // AllowedWeaponArchetypeIDs.
            if (scope.IsLocalPlayer && ReportedWeaponIds.Add(scope.ArchetypeId))
                Plugin.Instance?.Log.LogInfo(
                    $"[RMBPLAYER] weapon seen: archetypeId={scope.ArchetypeId} (0x{scope.ArchetypeId:X});archetype={scope.ArchetypeName};name={scope.PublicName};slot={scope.Slot};allowed={RMBPLAYERPolicy.IsAllowedWeaponId(Plugin.AllowedWeaponArchetypeIDs?.Value, scope.ArchetypeId)}.");
        }
        catch (Exception e)
        {
            Note("fire capture skipped: " + e.GetType().Name);
        }
        return scope;
    }

    internal static Exception? EndFire(FireScope? scope, Exception? error)
    {
        try
        {
            // Pop only when the closing scope is the active one. The depth is decremented but
            // never goes below zero.
            if (ReferenceEquals(_activeFire, scope)) _activeFire = scope?.Previous;
            if (scope != null && _fireDepth > 0) _fireDepth--;
        }
        catch (Exception e)
        {
            Note("fire scope cleanup skipped: " + e.GetType().Name);
        }
        // The incoming exception is returned unchanged, so a Harmony finalizer rethrows it rather
        // than swallowing it.
        return error;
    }

    internal static DamageScope BeginDamage(Dam_EnemyDamageBase enemy, pBulletDamageData data)
    {
        // Captures the local player source, the enemy identity and its health
        // before the damage is applied.
        var scope = new DamageScope { Shot = _activeFire };
        try
        {
            data.source.TryGet(out Agent? source);
            var shooter = source != null ? source.TryCast<PlayerAgent>() : null;
            if (shooter == null || shooter.Owner == null || !shooter.Owner.IsLocal) return scope;
            scope.LocalPlayerSource = true;
            scope.ShooterPointer = shooter.Pointer;
            if (enemy == null) return scope;
            scope.EnemyPointer = enemy.Pointer;
            scope.HealthBefore = enemy.Health;

            // Only the dedicated weakspot limb counts, and only when that limb
            // was actually hit. Body damage and no-limb damage stay on the body.
            int limbId = data.limbID;
            Il2CppReferenceArray<Dam_EnemyDamageLimb>? limbs = enemy.DamageLimbs;
            // A negative or out-of-range limb id leaves LimbObserved false, so the hit stays on
            // the body.
            if (limbs != null && limbId >= 0 && limbId < limbs.Length)
            {
                Dam_EnemyDamageLimb limb = limbs[limbId];
                if (limb != null)
                {
                    scope.LimbObserved = true;
                    scope.Weakspot = limb.m_type == eLimbDamageType.Weakspot;
                }
            }
        }
        catch (Exception e)
        {
            Note("damage capture skipped: " + e.GetType().Name);
        }
        return scope;
    }

    // Per-limb twin of BeginDamage. The source here is an Agent, not a
    // pBulletDamageData, so the local-player identity comes from the agent cast.
    internal static DamageScope BeginLimbDamage(Dam_EnemyDamageLimb limb, Agent? sourceAgent)
    {
        var scope = new DamageScope { Shot = _activeFire };
        try
        {
            var shooter = sourceAgent != null ? sourceAgent.TryCast<PlayerAgent>() : null;
            if (shooter == null || shooter.Owner == null || !shooter.Owner.IsLocal || limb == null) return scope;
            scope.LocalPlayerSource = true;
            scope.ShooterPointer = shooter.Pointer;
            Dam_EnemyDamageBase enemy = limb.m_base;
            if (enemy == null) return scope;
            scope.EnemyPointer = enemy.Pointer;
            scope.HealthBefore = enemy.Health;

            // The hit limb is known here; only the weakspot limb counts as one.
            scope.LimbObserved = true;
            scope.Weakspot = limb.m_type == eLimbDamageType.Weakspot;
        }
        catch (Exception e)
        {
            Note("limb damage capture skipped: " + e.GetType().Name);
        }
        return scope;
    }

    // Resolves the health body owning the limb (limb.m_base) and finishes the
    // damage observation through EndDamage.
    internal static Exception? EndLimbDamage(Dam_EnemyDamageLimb limb, DamageScope scope, Exception? error)
    {
        Dam_EnemyDamageBase? enemy = null;
        try { enemy = limb != null ? limb.m_base : null; }
        catch (Exception e) { Note("limb base lookup skipped: " + e.GetType().Name); }
        // If the base lookup failed, EndDamage receives a null enemy.
        return EndDamage(enemy, scope, error);
    }

    // Decides the damage against the shot that was active when it began. The gate keeps it to one
    // refund per shot, however many damage calls one bullet makes.
    internal static Exception? EndDamage(Dam_EnemyDamageBase? enemy, DamageScope? scope, Exception? error)
    {
        try
        {
            FireScope? shot = scope?.Shot;
            // Damage outside any shot refunds nothing.
            if (shot == null || enemy == null) return error;
            // The damage must come from the shot's own shooter, and the health must be the enemy's
            // that was read before the damage.
            bool localSource = scope!.LocalPlayerSource && shot.IsLocalPlayer && scope.ShooterPointer == shot.ShooterPointer &&
                scope.EnemyPointer != nint.Zero && scope.EnemyPointer == enemy.Pointer;
            RefundTrigger trigger = Plugin.CurrentTrigger;
            bool qualifies = RMBPLAYERPolicy.ShouldRefund(Plugin.Enabled?.Value == true, trigger, localSource, scope.HealthBefore, enemy.Health,
                scope.LimbObserved, scope.Weakspot, shot.IsWeapon, shot.Slot, RMBPLAYERPolicy.IsAllowedWeaponId(Plugin.AllowedWeaponArchetypeIDs?.Value, shot.ArchetypeId));
            if (shot.RewardGate.TryClaim(qualifies)) ApplyRefund(shot, $"local {trigger}");
        }
        catch (Exception e)
        {
            Note("damage reward skipped: " + e.GetType().Name);
        }
        return error;
    }
    // Writes the shot's round back into the weapon. When the magazine write
    // succeeds the final clip is logged; otherwise the refund is held and
    // applied once the magazine has room again.
    private static void ApplyRefund(FireScope shot, string cause)
    {
        if (shot == null || shot.Weapon == null || shot.WeaponPointer == nint.Zero) return;
        // While any fire scope is open, the refund is only held and is written after the shot
        // ends.
        if (_fireDepth > 0) { HoldRefund(shot, cause, "queued for the end of the shot"); return; }
        if (WriteRefundRound(shot, out int clipBefore, out int clip, out int clipSize) == RefundWrite.Applied)
        {
            Plugin.Instance?.Log.LogInfo(
                $"[RMBPLAYER] {cause} refunded one round: shot={shot.ShotId};slot={shot.Slot};archetypeId={shot.ArchetypeId};archetype={shot.ArchetypeName};clip={clipBefore}->{clip}/{clipSize}.");
            return;
        }
        HoldRefund(shot, cause, $"magazine has no free slot yet: clip={clip}/{clipSize}");
    }

    // Keeps a shot's refund pending until there is room in its weapon's
    // magazine (see FlushPendingRefund). One pending shot per weapon pointer:
    // a second held refund supersedes the first, and a superseded shot stops
    // flushing on its own because the table no longer names it.
    private static void HoldRefund(FireScope shot, string cause, string detail)
    {
        shot.RefundPending = true;
        // Set only on the first hold, so holding the same shot again does not restart its expiry
        // clock.
        if (shot.HoldTimestamp == 0L) shot.HoldTimestamp = Stopwatch.GetTimestamp();
        FireScope? superseded;
        lock (PendingLock)
        {
            // At 64 entries the whole table is cleared, not just one entry, and every held refund
            // in it is forgotten.
            if (PendingRefunds.Count >= MaxPendingRefunds)
            {
                PendingRefunds.Clear();
                Note("pending refund table was full; held refunds were forgotten");
            }
            PendingRefunds.TryGetValue(shot.WeaponPointer, out superseded);
            PendingRefunds[shot.WeaponPointer] = shot;
        }
        // The reference check keeps a shot that is held again from superseding and dropping
        // itself.
        if (superseded != null && !ReferenceEquals(superseded, shot))
        {
            // The earlier shot may still be waiting for room. Between fires we
            // can write it now; otherwise it is dropped, since the per-weapon
            // table entry now names the later shot.
            if (_fireDepth == 0) FlushPendingRefund(superseded);
            // After the flush attempt, only a shot that is still pending is dropped. One written
            // just now has RefundPending cleared and is kept.
            if (superseded.RefundPending)
                DropPendingRefund(superseded, "superseded by a later shot");
        }
        Plugin.Instance?.Log.LogInfo(
            $"[RMBPLAYER] {cause}; refund held ({detail}): shot={shot.ShotId};archetypeId={shot.ArchetypeId}.");
    }

    // Post-shot hook: flushes the refund held for the local player's wielded
    // weapon. `finished` is the scope that just closed.
    internal static void FlushAfterFire(FireScope? finished)
    {
        try
        {
            // Only the outermost fire flushes. Nested fires return while the depth is still above
            // zero.
            if (finished == null || _fireDepth > 0) return;
            PlayerAgent? local = PlayerManager.GetLocalPlayerAgent();
            FirstPersonItemHolder? holder = local != null ? local.FPItemHolder : null;
            ItemEquippable? weapon = holder != null ? holder.WieldedItem : null;
            if (weapon == null) return;
            FlushPendingRefundForWeapon(weapon.Pointer, weapon);
        }
        catch (Exception e)
        {
            Note("post-shot refund flush skipped: " + e.GetType().Name);
        }
    }

    // Applies a held refund once its weapon's magazine has room again.
    internal static void FlushPendingRefund(FireScope shot)
    {
        try
        {
            if (shot == null || !shot.RefundPending) return;
            // Elapsed ticks become milliseconds by dividing by the frequency. At 10,000,000 per
            // second, 150,000,000 ticks is 15000 ms, which is not yet over the limit; the hold
            // must exceed it.
            if (shot.HoldTimestamp != 0L &&
                (Stopwatch.GetTimestamp() - shot.HoldTimestamp) * 1000d / Stopwatch.Frequency
                    > MaxHoldMilliseconds)
            {
                DropPendingRefund(shot, $"no free magazine slot within {MaxHoldMilliseconds / 1000d}s");
                return;
            }
            RefundWrite result = WriteRefundRound(shot, out int clipBefore, out int clip, out int clipSize);
            // No room yet.
            if (result == RefundWrite.NoRoom) return;
            if (result != RefundWrite.Applied)
            {
                if (++shot.RefundAttempts >= MaxRefundAttempts)
                    DropPendingRefund(shot, "the magazine write kept failing");
                return;
            }
            shot.RefundPending = false;
            shot.RefundApplied = true;
            shot.AppliedClip = clip;
            // WatchUntil is in Stopwatch ticks. At a frequency of 10,000,000, the 5000 ms window
            // adds 50,000,000 ticks.
            shot.WatchUntil = Stopwatch.GetTimestamp() + (long)(WatchMilliseconds * Stopwatch.Frequency / 1000d);
            // The applied shot stays in the table with RefundPending false and RefundApplied true,
            // which routes it to WatchAppliedRefund on later ticks. A superseded shot written
            // between fires leaves the entry to the later shot that holds the weapon now.
            lock (PendingLock)
            {
                if (!PendingRefunds.TryGetValue(shot.WeaponPointer, out FireScope? current) || ReferenceEquals(current, shot))
                    PendingRefunds[shot.WeaponPointer] = shot; // keep for re-apply
            }
            Plugin.Instance?.Log.LogInfo(
                $"[RMBPLAYER] held refund applied after the shot: shot={shot.ShotId};slot={shot.Slot};archetypeId={shot.ArchetypeId};clip={clipBefore}->{clip}/{clipSize};lag={ElapsedMilliseconds(shot)}.");
        }
        catch (Exception e)
        {
            Note("held refund flush skipped: " + e.GetType().Name);
        }
    }

    // Sweep over the pending table, so a refund can land shortly after the
    // shot instead of whenever the weapon happens to fire again, and applied
    // refunds are watched until their window closes.
    internal static void TickPendingRefunds()
    {
        // No sweep while a fire is in progress, so held writes never land mid-shot.
        if (_fireDepth > 0) return;
        nint[] keys;
        lock (PendingLock)
        {
            if (PendingRefunds.Count == 0) return;
            // Keys are copied under the lock, because the flush and drop below change the table.
            // Each entry is then re-read, since it may since have been removed or replaced.
            keys = new nint[PendingRefunds.Count];
            PendingRefunds.Keys.CopyTo(keys, 0);
        }
        foreach (nint key in keys)
        {
            FireScope? shot;
            lock (PendingLock) PendingRefunds.TryGetValue(key, out shot);
            if (shot == null) continue;
            if (shot.RefundPending) FlushPendingRefund(shot);
            else if (shot.RefundApplied) WatchAppliedRefund(shot);
        }
    }

    // The weapon may rewrite the magazine after an applied refund, taking the
    // refunded round away again. While the shot is still the latest one and its
    // watch window is open, repeat the write when the clip has dropped back by
    // exactly one round.
    private static void WatchAppliedRefund(FireScope shot)
    {
        try
        {
            // The shot counts as the latest only while its id equals the current counter value.
            // Once a later shot exists, or the window has closed, watching stops.
            if (shot.ShotId != Volatile.Read(ref _nextShotId) ||
                Stopwatch.GetTimestamp() > shot.WatchUntil)
            {
                lock (PendingLock)
                {
                    if (PendingRefunds.TryGetValue(shot.WeaponPointer, out FireScope? current) &&
                        ReferenceEquals(current, shot))
                        PendingRefunds.Remove(shot.WeaponPointer);
                }
                return;
            }
            ItemEquippable? weapon = shot.Weapon;
            if (weapon == null || !PointsAtSameWeapon(weapon, shot.WeaponPointer)) return;
            // Repeat the write only when the clip sits exactly one round under the applied value.
            // With AppliedClip 10, a clip of 9 is written back to 10, while 10 or 8 is left alone.
            if (weapon.GetCurrentClip() != shot.AppliedClip - 1) return; // no new round entered yet
            if (WriteRefundRound(shot, out int clipBefore, out int clip, out int clipSize) != RefundWrite.Applied) return;
            shot.AppliedClip = clip;
            Plugin.Instance?.Log.LogInfo(
                $"[RMBPLAYER] refund re-applied after the weapon rewrote the magazine: shot={shot.ShotId};archetypeId={shot.ArchetypeId};clip={clipBefore}->{clip}/{clipSize}.");
        }
        catch (Exception e)
        {
            Note("refund watch skipped: " + e.GetType().Name);
        }
    }

    internal static void FlushPendingRefundForWeapon(nint weaponPointer, ItemEquippable? weapon)
    {
        if (weaponPointer == nint.Zero || weapon == null) return;
        FireScope? held;
        lock (PendingLock) PendingRefunds.TryGetValue(weaponPointer, out held);
        if (held == null) return;
        ItemEquippable? retained = held.Weapon;
        // The held wrapper must still sit at the captured pointer and be the same native object as
        // the weapon being fired; otherwise the refund is discarded.
        if (retained == null || !PointsAtSameWeapon(retained, weaponPointer) ||
            !PointsAtSameWeapon(retained, weapon))
        {
            DropPendingRefund(held, "native pointer no longer matches the weapon being fired");
            return;
        }
        FlushPendingRefund(held);
    }

    private static void DropPendingRefund(FireScope shot, string reason)
    {
        if (shot == null) return;
        shot.RefundPending = false;
        lock (PendingLock)
        {
            // Remove the entry only while it still names this shot, so dropping a superseded shot
            // never removes the later shot holding the same weapon pointer.
            if (PendingRefunds.TryGetValue(shot.WeaponPointer, out FireScope? current) &&
                ReferenceEquals(current, shot))
                PendingRefunds.Remove(shot.WeaponPointer);
        }
        Plugin.Instance?.Log.LogWarning(
            $"[RMBPLAYER][DIAG] held refund discarded ({reason}): shot={shot.ShotId};archetypeId={shot.ArchetypeId};attempts={shot.RefundAttempts}.");
    }

    internal static void Reset()
    {
        // Only the calling thread's active scope is cleared here.
        _fireDepth = 0;
        _activeFire = null;
        ReportedWeaponIds.Clear();
        lock (PendingLock) { PendingRefunds.Clear(); }
        EwcShotBridge.Reset();
    }

    internal static void LogPatchReceipts(Harmony harmony, ManualLogSource log)
    {
        foreach (MethodBase method in harmony.GetPatchedMethods())
        {
            Patches info = Harmony.GetPatchInfo(method);
            log.LogInfo($"[RMBPLAYER][DIAG] patch {method.DeclaringType!.Name}.{method.Name}: pre={info.Prefixes.Count},post={info.Postfixes.Count},final={info.Finalizers.Count}");
        }
    }

    private static WeaponSlot ToWeaponSlot(InventorySlot slot)
    {
        if (slot == InventorySlot.GearStandard) return WeaponSlot.Primary;
        if (slot == InventorySlot.GearSpecial) return WeaponSlot.Secondary;
        return WeaponSlot.Other;
    }

    private static string ElapsedMilliseconds(FireScope? shot)
    {
        if (shot == null || shot.HoldTimestamp == 0L) return "n/a";
        // Invariant culture keeps the decimal point the same in logs on every locale.
        return ((Stopwatch.GetTimestamp() - shot.HoldTimestamp) * 1000d / Stopwatch.Frequency).ToString("F2", CultureInfo.InvariantCulture) + "ms";
    }

    internal static void Note(string message)
    {
        // The budget is decremented on every call, so only the first 12 notes are logged and the
        // rest are silently discarded.
        if (_warningBudget-- > 0) Plugin.Instance?.Log.LogWarning("[RMBPLAYER][DIAG] " + message);
    }

    // Writes the shot's refunded round back into the weapon and reports the
    // clip it ended up with. A missing or replaced weapon yields Stale.
    private static RefundWrite WriteRefundRound(FireScope shot, out int clipBefore, out int clip, out int clipSize)
    {
        clipBefore = -1;
        clip = 0;
        clipSize = 0;
        ItemEquippable? weapon = shot?.Weapon;
        // A non-null weapon implies a non-null shot, so the null-forgiving operator holds.
        if (weapon == null || !PointsAtSameWeapon(weapon, shot!.WeaponPointer)) return RefundWrite.Stale;
        clipBefore = weapon.GetCurrentClip();
        clip = clipBefore;
        clipSize = weapon.GetMaxClip();
        int next = RMBPLAYERPolicy.RefundOneRound(clip, clipSize);
        // A next value not above the current clip means the magazine is already full, for example
        // 30/30.
        if (next <= clip) return RefundWrite.NoRoom;
        weapon.SetCurrentClip(next);
        // Read the clip back, because the write may land lower than requested. A lower read-back
        // is reported as Clamped, not Applied.
        clip = weapon.GetCurrentClip();
        if (clip < next)
            return RefundWrite.Clamped;
        return RefundWrite.Applied;
    }

    // Compares a wrapper against the native pointer captured with the shot.
    private static bool PointsAtSameWeapon(ItemEquippable weapon, nint weaponPointer)
    {
        if (weapon == null || weaponPointer == nint.Zero) return false;
        // Any exception while reading the pointer is treated as a mismatch.
        try { return weapon.Pointer == weaponPointer; }
        catch (Exception e) { Note("weapon pointer check skipped: " + e.GetType().Name); return false; }
    }

    private static bool PointsAtSameWeapon(ItemEquippable left, ItemEquippable right)
    {
        if (left == null || right == null) return false;
        try { return left.Pointer == right.Pointer; }
        catch (Exception e) { Note("weapon identity check skipped: " + e.GetType().Name); return false; }
    }

    private enum RefundWrite { Applied, NoRoom, Stale, Clamped }
}
