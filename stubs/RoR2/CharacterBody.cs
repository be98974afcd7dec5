/*
 * Stand-in for the game's character body and the components beside it: stats (armor from its base
 * armor), the aim timer, the start and destroy events, skills, input, facing, model, and whether
 * this machine has authority over the body (a host spawning a body it only mirrors clears it).
 */
using System;
using System.Runtime.CompilerServices;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseArmor;
        public bool hasEffectiveAuthority = true;
        private float aimTimer;

        public float armor { get; set; }
        public bool shouldAim => aimTimer > 0f;
        public SkillLocator skillLocator { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public ModelLocator modelLocator { get; private set; }

        private void Awake()
        {
            skillLocator = GetComponent<SkillLocator>();
            inputBank = GetComponent<InputBankTest>();
            modelLocator = GetComponent<ModelLocator>();
        }

        private void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        private void FixedUpdate() => aimTimer = Math.Max(0f, aimTimer - Time.fixedDeltaTime);

        private void OnDestroy() => onBodyDestroyGlobal?.Invoke(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats() => armor = baseArmor;

        /// <summary>Keeps the body in aim mode for the given seconds.</summary>
        public void SetAimTimer(float duration) => aimTimer = duration;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill secondary;
        public GenericSkill special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public SkillDef skillDef;
        /// <summary>The machine the skill's state is put on when it activates.</summary>
        public EntityStateMachine stateMachine;

        private void Awake() => stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
    }

    public class InputBankTest : MonoBehaviour
    {
        /// <summary>Where the player's camera aims.</summary>
        public Vector3 aimDirection { get; set; } = new Vector3(0f, 0f, 1f);
        /// <summary>The movement keys, in world space.</summary>
        public Vector3 moveVector;
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward = new Vector3(0f, 0f, 1f);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public static class Util
    {
        /// <summary>True for a body this machine controls, false for one it only mirrors.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            var body = gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            return body && body.hasEffectiveAuthority;
        }
    }
}
