using System;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.RMBPLAYER;

/// <summary>
/// Per-frame ticker. Exists so held refunds can be evaluated in real time instead of only at
/// shot boundaries. Caps itself at one live instance; never patches any weapon method.
/// </summary>
internal sealed class RefundTickBehaviour : MonoBehaviour
{
    private const int MaxInstances = 1;
    private static int _live;

    private void Update()
    {
        // A throwing tick is reduced to a type-name note, and the next frame tries again.
        try { ShotRewardTracker.TickPendingRefunds(); }
        catch (Exception ex) { ShotRewardTracker.Note("refund tick skipped: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Math.Max keeps the live count from going below zero.
    /// </summary>
    private void OnDestroy() => _live = Math.Max(0, _live - 1);

    internal static bool TryInstall(out string status)
    {
        status = "not installed";
        // Reports success without creating a second ticker once the cap is reached.
        if (_live >= MaxInstances) { status = "already ticking"; return true; }
        // A registration failure is recorded but does not stop the AddComponent attempt, which
        // decides the result.
        try { ClassInjector.RegisterTypeInIl2Cpp<RefundTickBehaviour>(); }
        catch (Exception ex) { status = "register: " + ex.GetType().Name; }
        try
        {
            var go = new GameObject("RMBPLAYER.RefundTick");
            // Survives scene loads and is hidden from the hierarchy and never saved.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<RefundTickBehaviour>();
            _live++;
            status = "ticking";
            return true;
        }
        catch (Exception ex)
        {
            status = "add: " + ex.GetType().Name;
            return false;
        }
    }
}
