/*
 * Stand-in for the game's entity states: EntityState, run by an EntityStateMachine (OnEnter when it
 * comes in, FixedUpdate each fixed step, OnExit when it leaves), Idle, and
 * SerializableEntityStateType, the state type a skill or a machine names.
 */
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        /// <summary>Seconds of fixed time since the state came in.</summary>
        protected float fixedAge;

        public virtual void OnEnter() { }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        public virtual void Update() { }

        public virtual void OnExit() { }
    }

    public class Idle : EntityState
    {
    }

    public struct SerializableEntityStateType
    {
        public Type stateType { get; }

        public SerializableEntityStateType(Type stateType) => this.stateType = stateType;

        public EntityState Instantiate() => (EntityState)Activator.CreateInstance(stateType);
    }
}
