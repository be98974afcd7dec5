/*
 * Stand-in for the game's body catalog: the False Son body prefab and its boss body, each with its
 * skills (two secondary and two special variants) and its state machines, and the availability that
 * code waiting for the catalog uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.FalseSon;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public class ResourceAvailability
    {
        private Action waiting;
        private bool available;

        /// <summary>Runs the callback once the resource is available: later, or at once if it is.</summary>
        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else waiting += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            var callbacks = waiting;
            waiting = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] prefabs = new GameObject[0];
        public static ResourceAvailability availability = new ResourceAvailability();

        public static IEnumerable<GameObject> allBodyPrefabs => prefabs;

        public static BodyIndex FindBodyIndex(GameObject prefab)
        {
            int index = Array.IndexOf(prefabs, prefab);
            return index < 0 ? BodyIndex.None : (BodyIndex)index;
        }

        /// <summary>
        /// Fills the catalog with just the two False Son bodies, where the game's catalog holds
        /// every body; indices follow this array, so the boss gets 0 and FalseSonBody gets 1.
        /// </summary>
        internal static void Init()
        {
            // The boss comes first, so a search that doesn't pass over it finds it.
            prefabs = new[] { FalseSon("FalseSonBossBody"), FalseSon("FalseSonBody") };
            for (int i = 0; i < prefabs.Length; i++)
                prefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }

        private static GameObject FalseSon(string name)
        {
            var prefab = new GameObject(name) { asset = true };
            prefab.AddComponent<CharacterBody>().baseArmor = 20f;
            prefab.AddComponent<InputBankTest>();
            prefab.AddComponent<CharacterDirection>();
            prefab.AddComponent<ModelLocator>().modelTransform = prefab.transform;
            prefab.AddComponent<NetworkStateMachine>().stateMachines = new[] { Machine(prefab, "Body"), Machine(prefab, "Weapon") };
            var skills = prefab.AddComponent<SkillLocator>();
            skills.secondary = Skill(prefab,
                Def("LunarStakes", typeof(LunarStakes), "FALSESON_STAKES_DESCRIPTION", 4f),
                Def("LunarSpikes", typeof(LunarStakes), "FALSESON_SPIKES_DESCRIPTION", 6f));
            skills.special = Skill(prefab,
                Def("LaserFather", typeof(LaserFather), "FALSESON_LASER_DESCRIPTION", 18f),
                Def("LaserBurst", typeof(LaserBurst), "FALSESON_LASERBURST_DESCRIPTION", 12f));
            return prefab;
        }

        private static EntityStateMachine Machine(GameObject prefab, string customName)
        {
            var machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = customName;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            return machine;
        }

        private static GenericSkill Skill(GameObject prefab, params SkillDef[] variants)
        {
            var skill = prefab.AddComponent<GenericSkill>();
            skill.skillFamily = new SkillFamily { variants = variants.Select(d => new SkillFamily.Variant { skillDef = d }).ToArray() };
            skill.skillDef = variants[0];
            return skill;
        }

        private static SkillDef Def(string skillName, Type state, string descriptionToken, float cooldown) => new SkillDef
        {
            skillName = skillName,
            skillDescriptionToken = descriptionToken,
            cancelSprintingOnActivation = true,
            activationState = new SerializableEntityStateType(state),
            activationStateMachineName = "Weapon",
            baseRechargeInterval = cooldown,
            beginSkillCooldownOnSkillEnd = true
        };
    }
}
