// Stand-in for the game's guns (BulletWeapon, Shotgun and their synced variants, archetypes): plain
// replacement so the plugin runs; not the real game code. Fire casts one ray per pellet from the owner's
// eye along its aim and hands each limb it hits to Dam_EnemyDamageLimb.BulletDamage.
using System.Runtime.CompilerServices;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Gear
{
    public class BulletWeaponArchetype : Il2CppObjectBase
    {
        public ArchetypeDataBlock? m_archetypeData;
    }

    public class BulletWeapon : ItemEquippable
    {
        public BulletWeaponArchetype? m_archeType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire(bool resetRecoilSimilarity) => FireBullets();

        protected void FireBullets()
        {
            var owner = Owner;
            var data = m_archeType?.m_archetypeData;
            if (owner == null || owner.EyeTransform == null || data == null) return;
            var eye = owner.EyeTransform;
            int pellets = Math.Max(1, data.ShotgunBulletCount);
            uint category = GearCategoryData?.persistentID ?? 0u;
            int mask = LayerMask.GetMask("Default", "EnemyDamagable");
            for (int i = 0; i < pellets; i++)
            {
                // Pellets spread on a sunflower pattern inside the cone; the first flies straight.
                float radius = pellets > 1 ? data.ShotgunBulletSpread * MathF.Sqrt(i / (float)(pellets - 1)) : 0f;
                float angle = i * 2.39996f;
                var direction = eye.rotation * (Quaternion.Euler(radius * MathF.Sin(angle), radius * MathF.Cos(angle), 0f) * Vector3.forward);
                var hits = Physics.RaycastAll(eye.position, direction, 500f, mask);
                if (hits.Length == 0) continue;
                var limb = hits[0].collider.GetComponent<Dam_EnemyDamageLimb>();
                if (limb != null) limb.BulletDamage(data.Damage, owner, hits[0].point, direction, 1f, true, category);
            }
        }
    }

    public class BulletWeaponSynced : BulletWeapon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity) => FireBullets();
    }

    public class Shotgun : BulletWeapon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity) => FireBullets();
    }

    public class ShotgunSynced : Shotgun
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity) => FireBullets();
    }
}
