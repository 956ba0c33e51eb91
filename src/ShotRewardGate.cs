/*
 * The first qualifying event claims the bullet's reward, and every later TryClaim call returns
 * false.
 */
namespace SelroTra.RMBPLAYER;

/// <summary>Single-claim gate for one bullet.</summary>
internal sealed class ShotRewardGate
{
    private bool _claimed;

    internal bool TryClaim(bool qualifyingEvent)
    {
        if (!qualifyingEvent || _claimed)
            return false;
        _claimed = true;
        return true;
    }

    internal bool Claimed => _claimed;
}
