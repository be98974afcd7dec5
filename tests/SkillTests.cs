/*
 * Checks the skill-definition tweaks: Agile on Lunar Stakes and Laser Burst, and the cooldown on
 * the laser special. Each test loads a config and reads the definitions through Variant. Some
 * tests then use StartRun to check that the changes hold at run start without being applied twice.
 * They also confirm that other variants and the boss body's variants stay unchanged, and that
 * disabled or unmatched settings leave the definitions alone.
 */
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace FalseTweaks.Tests
{
    public class SkillTests : Host
    {
        /// <summary>
        /// The Agile sentence is expected right after the description's first sentence, with its
        /// trailing space included.
        /// </summary>
        private const string Agile = "<style=cIsUtility>Agile</style>. ";

        private static SkillDef Variant(string prefab, string skillName)
        {
            var skills = Prefab(prefab).GetComponent<SkillLocator>();
            // Searches the secondary variants, then the special ones, by skillName; First throws
            // if the name is missing, which fails the test.
            return skills.secondary.skillFamily.variants.Concat(skills.special.skillFamily.variants)
                .Select(v => v.skillDef).First(d => d.skillName == skillName);
        }

        /// <summary>
        /// Looked up through the current language each time, so switching to "de" changes what
        /// later calls return.
        /// </summary>
        private static string Description(SkillDef def) => Language.GetString(def.skillDescriptionToken);

        private static void StartRun()
        {
            // A Run object followed by one step lets the tests check state after a run starts.
            new GameObject("Run").AddComponent<Run>();
            Steps(1);
        }

        [Fact]
        public void LunarStakesBecomesAgileInEachLanguageAndStaysSoAcrossRuns()
        {
            Load("[LunarStakesAgile]\nEnabled = true\n");
            var stakes = Variant("FalseSonBody", "LunarStakes");

            Assert.False(stakes.cancelSprintingOnActivation);
            // The keyword array holds only the Agile token, with no other keyword before or after
            // it.
            Assert.Equal(new[] { "KEYWORD_AGILE" }, stakes.keywordTokens);
            Assert.Equal("Inflict <style=cIsLunar>Lunar Ruin</style>. " + Agile + "Throw three stakes for <style=cIsDamage>3x300% damage</style>.",
                Description(stakes));

            Language.SetCurrentLanguage("de");
            Assert.StartsWith("Verursacht <style=cIsLunar>Lunar Ruin</style>. " + Agile + "Wirft drei", Description(stakes));

            StartRun();
            Assert.Equal(new[] { "KEYWORD_AGILE" }, stakes.keywordTokens);
            // Splitting on the closing Agile tag and skipping the first piece leaves one piece per
            // occurrence, so exactly one Agile mention means the run start didn't insert it again.
            Assert.Single(Description(stakes).Split("Agile</style>").Skip(1));
            // The boss body's Lunar Stakes and the player's Lunar Spikes must keep cancelling
            // sprint.
            Assert.True(Variant("FalseSonBossBody", "LunarStakes").cancelSprintingOnActivation);
            Assert.True(Variant("FalseSonBody", "LunarSpikes").cancelSprintingOnActivation);
        }

        [Fact]
        public void LaserBurstBecomesAgileWithTheSentenceAfterGrowth()
        {
            // An explicit TargetSkillName selects the special by name.
            Load("[LaserBurstAgile]\nTargetSkillName = LaserBurst\n");
            var burst = Variant("FalseSonBody", "LaserBurst");

            Assert.False(burst.cancelSprintingOnActivation);
            Assert.Equal(new[] { "KEYWORD_AGILE" }, burst.keywordTokens);
            Assert.Equal("Spend <style=cIsUtility>Growth</style>. " + Agile + "Fire short beams for <style=cIsDamage>800% damage</style>.",
                Description(burst));
            Language.SetCurrentLanguage("de");
            Assert.StartsWith("Verbraucht <style=cIsUtility>Growth</style>. " + Agile + "Feuert", Description(burst));
            StartRun();
            Assert.Single(burst.keywordTokens);
            Assert.True(Variant("FalseSonBody", "LaserFather").cancelSprintingOnActivation);
        }

        [Fact]
        public void LaserCooldownSetsTheLasersCooldownAndLeavesLaserBurstAlone()
        {
            Load("[LaserCooldown]\nCooldownSeconds = 7\n");
            var laser = Variant("FalseSonBody", "LaserFather");
            var burst = Variant("FalseSonBody", "LaserBurst");

            // CooldownSeconds 7 applies to Laser of the Father only; Laser Burst keeps its 12 and
            // its cooldown still starts at skill end.
            Assert.Equal(7f, laser.baseRechargeInterval);
            Assert.False(laser.beginSkillCooldownOnSkillEnd);
            Assert.Equal(12f, burst.baseRechargeInterval);
            Assert.True(burst.beginSkillCooldownOnSkillEnd);
            Assert.Equal(18f, Variant("FalseSonBossBody", "LaserFather").baseRechargeInterval);
        }

        [Fact]
        public void ATargetSkillNameInTheConfigPicksThatVariantForTheCooldown()
        {
            // Lowercase "laserburst" still picks LaserBurst, and with no CooldownSeconds given its
            // 12 becomes 10, the default. Laser of the Father keeps 18.
            Load("[LaserCooldown]\nTargetSkillName = laserburst\n");

            Assert.Equal(10f, Variant("FalseSonBody", "LaserBurst").baseRechargeInterval);
            Assert.Equal(18f, Variant("FalseSonBody", "LaserFather").baseRechargeInterval);
        }

        [Theory]
        [InlineData("Enabled = false")]
        [InlineData("TargetSkillName = Nothing")]
        public void DisabledOrUnmatchedFeaturesLeaveTheDefinitionsAsTheyWere(string setting)
        {
            // Both InlineData cases write the same line into all three sections.
            Load($"[LunarStakesAgile]\n{setting}\n[LaserBurstAgile]\n{setting}\n[LaserCooldown]\n{setting}\n");
            StartRun();

            foreach (var def in new[] { Variant("FalseSonBody", "LunarStakes"), Variant("FalseSonBody", "LaserBurst") })
            {
                Assert.True(def.cancelSprintingOnActivation);
                Assert.Null(def.keywordTokens);
                Assert.DoesNotContain("Agile", Description(def));
            }
            Assert.Equal(18f, Variant("FalseSonBody", "LaserFather").baseRechargeInterval);
            Assert.True(Variant("FalseSonBody", "LaserFather").beginSkillCooldownOnSkillEnd);
            // Only the unmatched-name case is expected to log a warning per feature; the disabled
            // case is not checked for warnings.
            if (setting.StartsWith("TargetSkillName"))
            {
                Assert.Contains("[Warning: FalseTweaks.LunarStakesAgile] Couldn't tell which secondary is Lunar Stakes.", Log);
                Assert.Contains("[Warning: FalseTweaks.LaserBurstAgile] No special skill named 'Nothing'.", Log);
                Assert.Contains("[Warning: FalseTweaks.LaserCooldown] Laser of the Father not detected.", Log);
            }
        }

        [Fact]
        public void TheAgileKeywordAndDescriptionEachFollowTheirOwnSetting()
        {
            // With the keyword off, the description still gets the Agile text.
            Load("[LunarStakesAgile]\nShowAgileKeyword = false\n[LaserBurstAgile]\nShowAgileKeyword = false\n");
            var stakes = Variant("FalseSonBody", "LunarStakes");
            var burst = Variant("FalseSonBody", "LaserBurst");
            Assert.Null(stakes.keywordTokens);
            Assert.Null(burst.keywordTokens);
            Assert.Contains(Agile, Description(stakes));

            Set("LunarStakesAgile", "ShowAgileInDescription", false);
            Set("LaserBurstAgile", "ShowAgileInDescription", false);
            StartRun();

            // Turning the description setting off and starting a run brings back the original
            // description tokens. Sprint stays uncancelled because Enabled is still on.
            Assert.Equal("FALSESON_STAKES_DESCRIPTION", stakes.skillDescriptionToken);
            Assert.Equal("FALSESON_LASERBURST_DESCRIPTION", burst.skillDescriptionToken);
            Assert.False(stakes.cancelSprintingOnActivation);
        }
    }
}
