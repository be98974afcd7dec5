/*
 * Finds one special skill on the non-boss False Son body prefab, clears its sprint-cancel flag,
 * and can add the Agile keyword box and an edited description to its tooltip. Apply runs on game
 * load and on each run start. It looks the skill up once, caches it, and records the skill's own
 * description token before handing off to RefreshText. RefreshText also runs on every language
 * change. It rebuilds the edited description from that recorded token, so the text follows the
 * current language.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace FalseTweaks.Features
{
    // Makes Laser Burst (False Son's special) usable while sprinting: removes its
    // "cancel sprinting on activation" trait and tags the skill as Agile.
    internal class LaserBurstAgile : Feature
    {
        /// <summary>
        /// The edited description is stored under this token and the skill is pointed at it, so the
        /// game's string for the original token is never overwritten.
        /// </summary>
        private const string DescriptionToken = "LASERBURSTAGILE_DESCRIPTION";
        private const string AgileKeywordToken = "KEYWORD_AGILE";
        /// <summary>
        /// The trailing space keeps the prefix apart from the sentence that follows it.
        /// </summary>
        private const string AgilePrefix = "<style=cIsUtility>Agile</style>. ";

        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<string> targetSkillName;
        private static ConfigEntry<bool> showKeyword;
        private static ConfigEntry<bool> editDescription;

        /// <summary>
        /// Once set, Apply skips FindTarget on later calls.
        /// </summary>
        private SkillDef target;
        /// <summary>
        /// Stays null until Apply has run with a target, which makes RefreshText do nothing before
        /// then.
        /// </summary>
        private string originalDescriptionToken;
        private bool warnedNoKeyword;

        protected override void Setup()
        {
            modEnabled = Config.Bind("General", "Enabled", true, "Give Laser Burst the Agile trait (usable while sprinting).");
            targetSkillName = Config.Bind("Advanced", "TargetSkillName", "LaserBurst", "The skillName of the skill to change. The log lists False Son's special skills on startup.");
            showKeyword = Config.Bind("Visuals", "ShowAgileKeyword", true, "Add the game's Agile keyword box to the skill's tooltip.");
            editDescription = Config.Bind("Visuals", "ShowAgileInDescription", true, "Add \"Agile.\" to the start of the skill's description.");

            RoR2Application.onLoad += Apply;
            Language.onCurrentLanguageChanged += RefreshText;
            Run.onRunStartGlobal += OnRunStart;
        }

        private void OnDestroy()
        {
            RoR2Application.onLoad -= Apply;
            Language.onCurrentLanguageChanged -= RefreshText;
            Run.onRunStartGlobal -= OnRunStart;
        }

        private void OnRunStart(Run run) => Apply();

        private void Apply()
        {
            if (!modEnabled.Value)
            {
                return;
            }
            // Unity's bool conversion treats an unset or destroyed SkillDef as false, so the
            // lookup only reruns when no skill is cached.
            if (!target && !FindTarget())
            {
                return;
            }
            target.cancelSprintingOnActivation = false;
            // The guard keeps the first real token. On a second Apply the skill already points at
            // DescriptionToken, and recording that would make RefreshText build the text from its
            // own edited output.
            if (originalDescriptionToken == null && target.skillDescriptionToken != DescriptionToken)
            {
                originalDescriptionToken = target.skillDescriptionToken;
            }
            RefreshText();
        }

        private bool FindTarget()
        {
            // Case-insensitive match on the prefab name: it must start with FalseSon and must not
            // contain Boss, and the first such prefab wins.
            GameObject body = BodyCatalog.allBodyPrefabs.FirstOrDefault(
                p => p.name.StartsWith("FalseSon", StringComparison.OrdinalIgnoreCase)
                     && p.name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) < 0);
            SkillLocator locator = body ? body.GetComponent<SkillLocator>() : null;
            SkillFamily family = locator && locator.special ? locator.special.skillFamily : null;
            if (!family)
            {
                Logger.LogError("Couldn't find False Son's special skill family.");
                return false;
            }

            // The loop never breaks, so every variant name gets logged for the config. If several
            // names match, the last one is kept.
            foreach (SkillFamily.Variant variant in family.variants)
            {
                SkillDef def = variant.skillDef;
                if (!def)
                {
                    continue;
                }
                Logger.LogInfo("Special variant '" + def.skillName + "'");
                if (string.Equals(def.skillName, targetSkillName.Value, StringComparison.OrdinalIgnoreCase))
                {
                    target = def;
                }
            }
            if (!target)
            {
                Logger.LogWarning("No special skill named '" + targetSkillName.Value + "'. Set TargetSkillName to one of the names listed above.");
            }
            return target;
        }

        private void RefreshText()
        {
            if (!modEnabled.Value || !target || originalDescriptionToken == null)
            {
                return;
            }
            // The keyword is added before the language check, so it does not depend on a loaded
            // language.
            if (showKeyword.Value)
            {
                AddKeyword(target);
            }

            Language lang = Language.currentLanguage;
            if (lang == null)
            {
                return;
            }

            if (editDescription.Value)
            {
                string desc = Language.GetString(originalDescriptionToken);
                // Skipping text that already mentions Agile prevents a second insertion if the
                // translated string includes the word.
                string edited = desc.Contains("Agile") ? desc : InsertAgile(desc);
                lang.SetStringByToken(DescriptionToken, edited);
                target.skillDescriptionToken = DescriptionToken;
            }
            else if (target.skillDescriptionToken == DescriptionToken)
            {
                // Turning the description option off points the skill back at its own token.
                target.skillDescriptionToken = originalDescriptionToken;
            }
        }

        // Right after the "Growth" text, or at the start if it isn't there.
        private static string InsertAgile(string description)
        {
            // For "A Growth</style>. Fire" the insert index lands after the period and the space,
            // giving "A Growth</style>. <style=cIsUtility>Agile</style>. Fire".
            int growth = description.IndexOf("Growth</style>.", StringComparison.Ordinal);
            if (growth < 0)
            {
                return AgilePrefix + description;
            }
            int insert = growth + "Growth</style>.".Length;
            if (insert < description.Length && description[insert] == ' ')
            {
                insert++;
            }
            return description.Insert(insert, AgilePrefix);
        }

        private void AddKeyword(SkillDef def)
        {
            // GetString returning the token unchanged means there is no text for it. The warning
            // fires once per instance, but the check repeats on every refresh.
            if (Language.GetString(AgileKeywordToken) == AgileKeywordToken)
            {
                if (!warnedNoKeyword)
                {
                    warnedNoKeyword = true;
                    Logger.LogWarning("The game has no text for " + AgileKeywordToken + "; skipping the keyword box.");
                }
                return;
            }
            // A null array counts as empty, and the duplicate check makes repeated refreshes add
            // the token only once.
            string[] existing = def.keywordTokens ?? new string[0];
            if (Array.IndexOf(existing, AgileKeywordToken) >= 0)
            {
                return;
            }
            var updated = new string[existing.Length + 1];
            Array.Copy(existing, updated, existing.Length);
            updated[existing.Length] = AgileKeywordToken;
            def.keywordTokens = updated;
        }
    }
}
