/*
 * Stand-in for the game's skill definitions: SkillDef and SkillFamily with its variants.
 */
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>
    /// Lacks the game's stock counts, icon and execution methods.
    /// </summary>
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillDescriptionToken;
        public string[] keywordTokens;
        public bool cancelSprintingOnActivation;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public float baseRechargeInterval;
        public bool beginSkillCooldownOnSkillEnd;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;

        public struct Variant
        {
            public SkillDef skillDef;
        }
    }
}
