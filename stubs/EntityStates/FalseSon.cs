/*
 * Stand-in for the game's False Son states: the laser special (LaserFather), Laser Burst, the Lunar
 * Stakes secondary and the Step dash. Each declares its own methods, as the features look them up.
 * Their bodies are small, so none may be inlined past a detour.
 */
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.FalseSon
{
    /// <summary>What both lasers do: each fixed step a bullet along the body's aim and the beam's
    /// effect, sent once by prefab and once by index with one EffectData; back to the main state
    /// after the duration. Its name holds no "Laser", so the features pass over it.</summary>
    public abstract class BeamState : EntityState
    {
        protected abstract float duration { get; }
        protected abstract string effectName { get; }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var body = outer.GetComponent<CharacterBody>();
            new BulletAttack
            {
                owner = outer.gameObject,
                origin = body.transform.position,
                aimVector = body.inputBank.aimDirection,
                radius = 1f,
                maxDistance = 200f,
                damage = 10f,
                procCoefficient = 0.45f,
                falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                smartCollision = false
            }.Fire();
            var effect = EffectCatalog.FindEffectIndex(effectName);
            var data = new EffectData { scale = 2f };
            EffectManager.SpawnEffect(EffectCatalog.GetEffectDef(effect).prefab, data, true);
            EffectManager.SpawnEffect(effect, data, true);
            if (fixedAge >= duration)
                outer.SetNextStateToMain();
        }
    }

    public class LaserFather : BeamState
    {
        protected override float duration => 2f;
        protected override string effectName => "LaserFatherBeamEffect";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() => base.FixedUpdate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => base.OnExit();
    }

    public class LaserBurst : BeamState
    {
        protected override float duration => 1f;
        protected override string effectName => "LaserBurstBeamEffect";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() => base.FixedUpdate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => base.OnExit();
    }

    /// <summary>The secondary: it only lasts its duration here.</summary>
    public class LunarStakes : EntityState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.5f)
                outer.SetNextStateToMain();
        }
    }

    /// <summary>The utility dash: along the input bank's aim at the dash's speed.</summary>
    public class Step : EntityState
    {
        private const float Speed = 30f;
        private Vector3 dashVector;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            dashVector = outer.commonComponents.inputBank.aimDirection.normalized * Speed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            outer.transform.position += dashVector * Time.fixedDeltaTime;
            if (fixedAge >= 0.2f)
                outer.SetNextStateToMain();
        }
    }
}
