// Stand-in for the game's own types that the plugin names, in plain form: a weapon's Fire uses one
// round of its magazine and its bullet hits the aimed enemy limb; the limb hands the damage to its
// enemy, whose health drops. The methods that the plugin patches are kept out of inlining.
using System.Runtime.CompilerServices;
using Agents;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;

namespace SNetwork
{
    public sealed class SNet_Player
    {
        public SNet_Player(bool isLocal) => IsLocal = isLocal;

        public bool IsLocal { get; }
    }
}

namespace Agents
{
    public class Agent : Il2CppObjectBase { }
}

namespace Player
{
    public sealed class PlayerAgent : Agent
    {
        public PlayerAgent(bool isLocal) => Owner = new SNet_Player(isLocal);

        public SNet_Player Owner { get; }
        public FirstPersonItemHolder FPItemHolder { get; } = new();

        public void Wield(ItemEquippable item)
        {
            item.Owner = this;
            FPItemHolder.WieldedItem = item;
        }
    }

    public sealed class FirstPersonItemHolder
    {
        public ItemEquippable? WieldedItem { get; set; }
    }

    public static class PlayerManager
    {
        public static PlayerAgent? LocalPlayer { get; set; }

        public static PlayerAgent? GetLocalPlayerAgent() => LocalPlayer;
    }
}

namespace Gear
{
    public class BulletWeapon : ItemEquippable
    {
        public BulletWeapon(InventorySlot slot, uint archetypeId, int clip, int maxClip) : base(slot, archetypeId, clip, maxClip) { }

        public Dam_EnemyDamageLimb? AimedLimb { get; set; }
        public float Damage { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire(bool resetRecoilSimilarity)
        {
            if (UseRound() && Owner != null) AimedLimb?.BulletDamage(Damage, Owner);
        }

        protected bool UseRound()
        {
            if (GetCurrentClip() <= 0) return false;
            SetCurrentClip(GetCurrentClip() - 1);
            return true;
        }
    }
}

public enum InventorySlot
{
    None,
    GearStandard,
    GearSpecial,
    GearMelee,
}

public enum eLimbDamageType
{
    Normal,
    Weakspot,
}

public enum eGameStateName
{
    Lobby,
    InLevel,
    AfterLevel,
}

public class ItemEquippable : Il2CppObjectBase
{
    private int _clip;
    private readonly int _maxClip;

    public ItemEquippable(InventorySlot slot, uint archetypeId, int clip, int maxClip)
    {
        InventorySlot = slot;
        ArchetypeID = archetypeId;
        ArchetypeName = PublicName = $"Weapon {archetypeId}";
        _clip = clip;
        _maxClip = maxClip;
    }

    public PlayerAgent? Owner { get; set; }
    public InventorySlot InventorySlot { get; }
    public uint ArchetypeID { get; }
    public string ArchetypeName { get; }
    public string PublicName { get; }

    public int GetCurrentClip() => _clip;
    public int GetMaxClip() => _maxClip;
    public void SetCurrentClip(int clip) => _clip = clip;
}

public struct pAgent
{
    private readonly Agent? _agent;

    public pAgent(Agent agent) => _agent = agent;

    public bool TryGet(out Agent? agent)
    {
        agent = _agent;
        return agent != null;
    }
}

public struct pBulletDamageData
{
    public pAgent source;
    public int limbID;
    public float damage;
}

/// <summary>What a bullet or projectile can hit.</summary>
public interface IDamageable
{
    void BulletDamage(float dam, Agent sourceAgent);
}

public sealed class Dam_EnemyDamageLimb : Il2CppObjectBase, IDamageable
{
    public Dam_EnemyDamageLimb(Dam_EnemyDamageBase owner, int limbId, eLimbDamageType type)
    {
        m_base = owner;
        m_limbID = limbId;
        m_type = type;
    }

    public Dam_EnemyDamageBase m_base;
    public int m_limbID;
    public eLimbDamageType m_type;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent) =>
        m_base.ReceiveBulletDamage(new pBulletDamageData { source = new pAgent(sourceAgent), limbID = m_limbID, damage = dam });
}

public sealed class Dam_EnemyDamageBase : Il2CppObjectBase
{
    /// <summary>An enemy with one limb a type; limb N is <paramref name="limbs"/>[N].</summary>
    public Dam_EnemyDamageBase(float health, params eLimbDamageType[] limbs)
    {
        Health = health;
        DamageLimbs = new Il2CppReferenceArray<Dam_EnemyDamageLimb>(limbs.Select((type, id) => new Dam_EnemyDamageLimb(this, id, type)).ToArray());
    }

    public float Health { get; private set; }
    public Il2CppReferenceArray<Dam_EnemyDamageLimb> DamageLimbs { get; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveBulletDamage(pBulletDamageData data) => Health -= data.damage;
}

public static class GameStateManager
{
    // The game's levels are not played here: a change of state only has to be seen by the plugin.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoChangeState(eGameStateName nextState) { }
}
