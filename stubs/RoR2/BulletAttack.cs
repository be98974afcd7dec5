/*
 * Stand-in for the game's hits: a BulletAttack hits each live HealthComponent within its radius of
 * the ray from origin along aimVector, up to maxDistance. Under the default falloff the damage
 * lessens with distance (full up to 25 m, half from 50 m). Each hit goes to the target's TakeDamage,
 * then to GlobalEventManager.OnHitEnemy, where on-hit items would proc.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class BulletAttack
    {
        public enum FalloffModel
        {
            None,
            DefaultBullet
        }

        public GameObject owner;
        public Vector3 origin;
        public Vector3 aimVector;
        public float radius;
        public float maxDistance;
        public float damage;
        public float procCoefficient;
        public FalloffModel falloffModel;
        /// <summary>Only read by the features here: every hit test uses the radius.</summary>
        public bool smartCollision;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            var aim = aimVector.normalized;
            foreach (var target in UnityEngine.Object.FindObjectsOfType<HealthComponent>())
            {
                var offset = target.transform.position - origin;
                float along = Vector3.Dot(offset, aim);
                if (!target.alive || along < 0f || along > maxDistance || (offset - aim * along).magnitude > radius)
                    continue;
                float falloff = falloffModel == FalloffModel.DefaultBullet ? Math.Clamp(1.5f - along / 50f, 0.5f, 1f) : 1f;
                var damageInfo = new DamageInfo { attacker = owner, damage = damage * falloff, procCoefficient = procCoefficient };
                target.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, target.gameObject);
            }
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public float procCoefficient;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public bool alive => health > 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo) => health -= damageInfo.damage;
    }

    public class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new GlobalEventManager();

        /// <summary>On-hit items proc here by damageInfo.procCoefficient; the stand-in has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
    }
}
