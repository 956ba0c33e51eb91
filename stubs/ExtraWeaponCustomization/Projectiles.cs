// Stand-in for the optional add-on ExtraWeaponCustomization: a projectile weapon whose Fire launches
// a projectile in place of a bullet. The projectile lands on its target limb on the next frame,
// through its hitbox's BulletHit, and is then destroyed. The methods that the plugin looks up by
// name are kept out of inlining.
using System.Runtime.CompilerServices;
using Agents;
using EWC.CustomWeapon.Properties.Traits.CustomProjectile.Components;
using EWC.Utils;
using Gear;
using UnityEngine;

namespace EWC.Utils
{
    public sealed class HitData
    {
        public HitData(Agent owner, IDamageable target, float damage)
        {
            this.owner = owner;
            this.target = target;
            this.damage = damage;
        }

        public Agent owner;
        public IDamageable target;
        public float damage;
    }
}

namespace EWC.CustomWeapon
{
    public sealed class ProjectileWeapon : BulletWeapon
    {
        public ProjectileWeapon(InventorySlot slot, uint archetypeId, int clip, int maxClip) : base(slot, archetypeId, clip, maxClip) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity)
        {
            if (!UseRound() || Owner == null || AimedLimb == null) return;
            var projectile = new GameObject("EWC.Projectile").AddComponent<EWCProjectileComponentBase>();
            projectile.Init(0, 0, this, 1f, 0f, 10f, Owner.Owner.IsLocal, new HitData(Owner, AimedLimb, Damage), 1f);
        }
    }
}

namespace EWC.CustomWeapon.Properties.Traits.CustomProjectile.Components
{
    public class EWCProjectileComponentBase : MonoBehaviour
    {
        private EWCProjectileHitbox? _hitbox;

        internal HitData? HitData { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(ushort playerIndex, ushort projectileID, ItemEquippable weapon, float speed, float gravity, float lifetime, bool isLocal, HitData hitData, float scale)
        {
            HitData = hitData;
            _hitbox = new EWCProjectileHitbox(this);
        }

        private void Update()
        {
            if (_hitbox == null || HitData == null) return;
            _hitbox.BulletHit(HitData.target);
            Destroy(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable() => _hitbox = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() => HitData = null;
    }

    public sealed class EWCProjectileHitbox
    {
        private readonly EWCProjectileComponentBase _base;

        internal EWCProjectileHitbox(EWCProjectileComponentBase projectile) => _base = projectile;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BulletHit(IDamageable damageable)
        {
            if (_base.HitData != null) damageable.BulletDamage(_base.HitData.damage, _base.HitData.owner);
        }
    }
}
