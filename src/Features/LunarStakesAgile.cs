/*
 * Once the game has loaded, and again at every run start, picks one variant from the secondary
 * skill family of the prefab whose name starts with "FalseSon" and clears its
 * cancelSprintingOnActivation flag. The variant comes from the configured name or, failing that,
 * is guessed from the variant names, and it is cached after the first success. Its description is
 * rebuilt from the original token's text and stored under a token of this feature's own. That
 * rebuild runs again whenever the language changes. The Agile keyword token is appended to the
 * variant's keyword list.
 */
using RoR2;
using RoR2.Skills;
using System;
using System.Linq;
using BepInEx.Configuration;

namespace FalseTweaks.Features
{
    // Gives False Son's Lunar Stakes secondary the game's Agile trait, so it
    // no longer cancels sprinting on activation. Optionally adds the Agile
    // keyword box to its tooltip and "Agile." to its description.
    internal class LunarStakesAgile : Feature
    {
        /// <summary>
        /// Owned by this feature. The rebuilt text is stored under it in the current language, and
        /// the definition is pointed at it.
        /// </summary>
        private const string DescriptionToken = "LUNARSTAKEAGILE_DESCRIPTION";
        private const string AgileKeywordToken = "KEYWORD_AGILE";
        /// <summary>
        /// Ends with a period and a space so it sits before the next sentence as a sentence of its
        /// own.
        /// </summary>
        private const string AgilePrefix = "<style=cIsUtility>Agile</style>. ";

        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<string> targetSkillName;
        private static ConfigEntry<bool> showKeyword;
        private static ConfigEntry<bool> editDescription;
        /// <summary>
        /// Cached after FindTarget succeeds, so later calls skip the search.
        /// </summary>
        private SkillDef target;
        /// <summary>
        /// Recorded once, so the unedited text can always be read back and the token restored when
        /// editing is turned off.
        /// </summary>
        private string originalDescriptionToken;
        private bool warnedNoKeyword;

        protected override void Setup()
        {
            modEnabled = Config.Bind("General", "Enabled", true, "Give Lunar Stakes the Agile trait (usable while sprinting).");
            targetSkillName = Config.Bind("Advanced", "TargetSkillName", "", "Leave empty to auto-detect Lunar Stakes. If detection fails, put the exact skillName from the 'Secondary variant' log lines here.");
            showKeyword = Config.Bind("Visuals", "ShowAgileKeyword", true, "Add the game's Agile keyword box to the skill's tooltip.");
            editDescription = Config.Bind("Visuals", "ShowAgileInDescription", true, "Add \"Agile.\" to the skill's description, right after \"Lunar Ruin.\".");

            RoR2Application.onLoad += Apply;
            // The rebuilt description lives only in the current language, so it is rebuilt
            // whenever the language changes.
            Language.onCurrentLanguageChanged += RefreshText;
            Run.onRunStartGlobal += OnRunStart;
        }

        private void OnDestroy()
        {
            RoR2Application.onLoad -= Apply;
            Language.onCurrentLanguageChanged -= RefreshText;
            Run.onRunStartGlobal -= OnRunStart;
        }

        // Reapplied on every run start; doing so again is harmless.
        private void OnRunStart(Run run)
        {
            Apply();
        }

        private void Apply()
        {
            if (!modEnabled.Value)
                return;

            // FindTarget runs only while no target is cached. A failed search is retried at the
            // next run start.
            if (!target && !FindTarget())
                return;

            target.cancelSprintingOnActivation = false;

            // Guarded so that a later Apply, when the definition already points at
            // DescriptionToken, doesn't record that token as the original.
            if (originalDescriptionToken == null && target.skillDescriptionToken != DescriptionToken)
                originalDescriptionToken = target.skillDescriptionToken;

            RefreshText();
        }

        private bool FindTarget()
        {
            var body = BodyCatalog.allBodyPrefabs.FirstOrDefault(p =>
                p.name.StartsWith("FalseSon", StringComparison.OrdinalIgnoreCase)
                && p.name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) < 0);
            var locator = body ? body.GetComponent<SkillLocator>() : null;
            var family = locator && locator.secondary ? locator.secondary.skillFamily : null;
            if (!family)
            {
                Logger.LogError("Couldn't find False Son's secondary skill family.");
                return false;
            }

            // Null definitions are dropped, and every remaining name is logged so one can be
            // copied into TargetSkillName.
            var variants = family.variants.Select(v => v.skillDef).Where(d => d).ToArray();
            foreach (var v in variants)
                Logger.LogInfo("Secondary variant '" + v.skillName + "'");

            // A configured name, matched ignoring case, takes priority. If it matches nothing, no
            // guessing follows and the search fails.
            if (!string.IsNullOrEmpty(targetSkillName.Value))
            {
                target = variants.FirstOrDefault(d =>
                    string.Equals(d.skillName, targetSkillName.Value, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Prefer a name containing "Stake"; with exactly two variants,
                // fall back to the one whose name doesn't contain "Spike".
                target = variants.FirstOrDefault(d => d.skillName.IndexOf("Stake", StringComparison.OrdinalIgnoreCase) >= 0);
                // For example, with variants named "X" and "XSpike", "X" is chosen. With three or
                // more unmatched variants, nothing is chosen.
                if (!target && variants.Length == 2)
                    target = variants.FirstOrDefault(d => d.skillName.IndexOf("Spike", StringComparison.OrdinalIgnoreCase) < 0);
            }

            if (target)
                Logger.LogInfo("Making '" + target.skillName + "' Agile.");
            else
                Logger.LogWarning("Couldn't tell which secondary is Lunar Stakes. Set TargetSkillName to one of the names listed above.");
            return target;
        }

        private void RefreshText()
        {
            // Text is changed only after Apply has found a target and recorded its original token.
            if (!modEnabled.Value || !target || originalDescriptionToken == null)
                return;

            // The keyword is added before the language check, so it doesn't depend on a language
            // being loaded.
            if (showKeyword.Value)
                AddKeyword(target);

            var language = Language.currentLanguage;
            if (language == null)
                return;

            if (editDescription.Value)
            {
                // Always read through the original token, so the prefix is never inserted into
                // text that was already edited.
                var description = Language.GetString(originalDescriptionToken);
                // Never stack a second copy: if the text already says Agile,
                // it is used as it is.
                var fixedText = description.Contains("Agile") ? description : InsertAgile(description);
                language.SetStringByToken(DescriptionToken, fixedText);
                target.skillDescriptionToken = DescriptionToken;
            }
            else if (target.skillDescriptionToken == DescriptionToken)
            {
                target.skillDescriptionToken = originalDescriptionToken;
            }
        }

        // Puts the Agile sentence after "Lunar Ruin." (or "Growth."), or at
        // the start when neither is found.
        private static string InsertAgile(string description)
        {
            // For example, "Gain Lunar Ruin. Throw stakes" becomes "Gain Lunar Ruin. " followed by
            // the styled Agile prefix and then "Throw stakes".
            int afterKeyword = EndOfKeyword(description, "Lunar Ruin");
            if (afterKeyword < 0)
                afterKeyword = EndOfKeyword(description, "Growth");
            if (afterKeyword < 0)
                return AgilePrefix + description;
            return description.Insert(afterKeyword, AgilePrefix);
        }

        // Keywords can carry RoR2 style tags, so the sentence's period may sit
        // after a closing tag: "<style=cIsLunar>Lunar Ruin</style>." The
        // returned index lands right after that period (and its space), which
        // is right before the next sentence.
        private static int EndOfKeyword(string text, string keyword)
        {
            // Only the first occurrence of the keyword is considered.
            int keywordStart = text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
            if (keywordStart < 0)
                return -1;

            int i = keywordStart + keyword.Length;
            // Skips consecutive tags right after the keyword. An unclosed '<' gives -1.
            while (i < text.Length && text[i] == '<')
            {
                int close = text.IndexOf('>', i);
                if (close < 0)
                    return -1;
                i = close + 1;
            }

            // The keyword counts only when a period follows right after it, or after its tags.
            // Otherwise -1 is returned and the caller tries "Growth" or prepends.
            if (i >= text.Length || text[i] != '.')
                return -1;
            i++;
            if (i < text.Length && text[i] == ' ')
                i++;
            return i;
        }

        // Appends the Agile keyword once, unless the game has no text for it.
        private void AddKeyword(SkillDef def)
        {
            // GetString returning the token itself is taken to mean the game has no text for it.
            if (Language.GetString(AgileKeywordToken) == AgileKeywordToken)
            {
                if (!warnedNoKeyword)
                {
                    warnedNoKeyword = true;
                    Logger.LogWarning("The game has no text for " + AgileKeywordToken + "; skipping the keyword box.");
                }
                return;
            }

            // A null keyword list is treated as empty, and an existing Agile entry is left alone,
            // so repeated calls never duplicate it.
            var tokens = def.keywordTokens ?? new string[0];
            if (Array.IndexOf(tokens, AgileKeywordToken) >= 0)
                return;

            // A new, one-longer array is built and assigned, not resized in place.
            var withAgile = new string[tokens.Length + 1];
            Array.Copy(tokens, withAgile, tokens.Length);
            withAgile[tokens.Length] = AgileKeywordToken;
            def.keywordTokens = withAgile;
        }
    }
}
