/*
 * Sets the base cooldown of False Son's laser special and can make that cooldown start as soon as
 * the skill is activated. Apply runs on game load and on each run start. It finds the non-boss
 * False Son special family and picks target variants either by a configured skillName or by a
 * Laser-but-not-Burst name test. The flag that delays the cooldown is reached by reflection, as a
 * field or else as a property. The static appliedOnce flag makes the first application log every
 * variant, and later runs log them only when verbose logging is on.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace FalseTweaks.Features
{
    // Changes Laser of the Father's cooldown from the game default.
    internal class LaserCooldown : Feature
    {
        /// <summary>
        /// Includes non-public members so the reflection lookups below find the cooldown flag even
        /// when it is private.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<float> cooldown;
        private static ConfigEntry<bool> startOnActivation;
        private static ConfigEntry<string> targetSkillName;
        private static ConfigEntry<bool> verbose;
        private static ManualLogSource log;
        private static bool appliedOnce;

        protected override void Setup()
        {
            log = Logger;
            modEnabled = Config.Bind("General", "Enabled", true, "Change Laser of the Father's cooldown behaviour.");
            // No range check is applied; the value is written straight into baseRechargeInterval.
            cooldown = Config.Bind("General", "CooldownSeconds", 10f, "Base cooldown of Laser of the Father, in seconds.");
            startOnActivation = Config.Bind("General", "StartCooldownOnActivation", true,
                "Start the cooldown as soon as the laser is activated (charging) instead of after it ends.");
            targetSkillName = Config.Bind("Advanced", "TargetSkillName", "",
                "Leave empty to auto-detect Laser of the Father. If the log says detection failed, put the exact skillName from the 'Special variant' log lines here.");
            verbose = Config.Bind("Debug", "VerboseLogging", false, "Log every special skill variant found and what was changed, on every run start.");

            RoR2Application.onLoad += Apply;
            Run.onRunStartGlobal += OnRunStart;
        }

        private void OnDestroy()
        {
            RoR2Application.onLoad -= Apply;
            Run.onRunStartGlobal -= OnRunStart;
        }

        private static void OnRunStart(Run run) => Apply();

        private static void Apply()
        {
            if (!modEnabled.Value)
            {
                return;
            }

            GameObject body = BodyCatalog.allBodyPrefabs.FirstOrDefault(
                p => p.name.StartsWith("FalseSon", StringComparison.OrdinalIgnoreCase)
                     && p.name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) < 0);
            SkillLocator locator = body ? body.GetComponent<SkillLocator>() : null;
            SkillFamily family = locator && locator.special ? locator.special.skillFamily : null;
            if (!family)
            {
                log.LogWarning("Couldn't find False Son's special skill family.");
                return;
            }

            bool foundLaser = false;
            // True on the first call because appliedOnce starts false, so the variant names always
            // reach the log at least once.
            bool logVariants = verbose.Value || !appliedOnce;

            foreach (SkillFamily.Variant variant in family.variants)
            {
                SkillDef def = variant.skillDef;
                if (!def)
                {
                    continue;
                }

                // A missing state type becomes "?", which contains neither Laser nor Burst, so
                // such a variant can only be picked through its skillName.
                string stateName = def.activationState.stateType?.Name ?? "?";
                bool target = IsTarget(def, stateName);

                if (logVariants)
                {
                    log.LogInfo("Special variant '" + def.skillName + "': state=" + stateName + ", "
                                + $"cooldown={def.baseRechargeInterval}, " + $"cooldownStartsOnEnd={GetBeginOnEnd(def)}" + (target ? "  <-- target" : ""));
                }

                if (!target)
                {
                    continue;
                }
                foundLaser = true;

                // Every matching variant is changed, not just the first one.
                def.baseRechargeInterval = cooldown.Value;
                // When the option is off, the flag is not touched at all. It is only ever written
                // as false.
                if (startOnActivation.Value && !SetBeginOnEnd(def, false))
                {
                    log.LogWarning("Couldn't find the 'cooldown starts on skill end' setting on SkillDef.");
                }

                if (logVariants)
                {
                    log.LogInfo("  -> '" + def.skillName + "': cooldown " + cooldown.Value + "s, "
                                + "cooldownStartsOnEnd=" + GetBeginOnEnd(def));
                }
            }

            if (!foundLaser)
            {
                log.LogWarning("Laser of the Father not detected. Set TargetSkillName in the config using a skillName from the 'Special variant' lines above.");
            }
            // Set even when detection fails, so later runs stay quiet unless verbose logging is
            // on.
            appliedOnce = true;
        }

        private static bool IsTarget(SkillDef def, string stateName)
        {
            // A configured name replaces the heuristic completely, using an exact case-insensitive
            // comparison.
            if (!string.IsNullOrEmpty(targetSkillName.Value))
            {
                return string.Equals(def.skillName, targetSkillName.Value, StringComparison.OrdinalIgnoreCase);
            }
            string skillName = def.skillName ?? "";
            // Each word is looked for in both the state type name and the skillName. A skill named
            // "LaserBurst" gives isLaser true and isBurst true, so it is excluded.
            bool isLaser = stateName.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0
                           || skillName.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isBurst = stateName.IndexOf("Burst", StringComparison.OrdinalIgnoreCase) >= 0
                           || skillName.IndexOf("Burst", StringComparison.OrdinalIgnoreCase) >= 0;
            return isLaser && !isBurst;
        }

        // Reads/writes the setting whether it is a field or a property.
        private static object GetBeginOnEnd(SkillDef def)
        {
            // The field is tried first and the property is the fallback.
            FieldInfo field = typeof(SkillDef).GetField("beginSkillCooldownOnSkillEnd", AnyInstance);
            if (field != null)
            {
                return field.GetValue(def);
            }
            PropertyInfo prop = typeof(SkillDef).GetProperty("beginSkillCooldownOnSkillEnd", AnyInstance);
            // "unknown" only feeds the log text when neither member exists or the property has no
            // getter.
            return prop != null && prop.CanRead ? prop.GetValue(def) : "unknown";
        }

        private static bool SetBeginOnEnd(SkillDef def, bool value)
        {
            FieldInfo field = typeof(SkillDef).GetField("beginSkillCooldownOnSkillEnd", AnyInstance);
            if (field != null)
            {
                field.SetValue(def, value);
                return true;
            }
            // GetSetMethod(true) also returns a non-public setter.
            var setter = typeof(SkillDef)
                .GetProperty("beginSkillCooldownOnSkillEnd", AnyInstance)
                ?.GetSetMethod(true);
            if (setter != null)
            {
                setter.Invoke(def, new object[] { value });
                return true;
            }
            // Returning false here makes Apply log a warning.
            return false;
        }
    }
}
