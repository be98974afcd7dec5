/*
 * Checks the settings file written on load against the expected key set in Keys. The test loads a
 * config where the user has set only LaserCooldown's VerboseLogging, then parses the written file
 * line by line. Every key must sit under the right section with its default value, except that
 * user value, which must be kept. Each feature must also log an Info line, and no Error line may
 * appear.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FalseTweaks.Tests
{
    public class PluginTests : Host
    {
        /// <summary>
        /// Expected keys per section; both sides are sorted before comparing, so listing order here
        /// doesn't matter.
        /// </summary>
        private static readonly Dictionary<string, string[]> Keys = new Dictionary<string, string[]>
        {
            ["LunarStakesAgile"] = new[] { "Enabled", "TargetSkillName", "ShowAgileKeyword", "ShowAgileInDescription" },
            ["LaserBurstAgile"] = new[] { "Enabled", "TargetSkillName", "ShowAgileKeyword", "ShowAgileInDescription" },
            ["LaserCooldown"] = new[] { "Enabled", "CooldownSeconds", "StartCooldownOnActivation", "TargetSkillName", "VerboseLogging" },
            ["LaserProc"] = new[] { "Enabled", "ProcCoefficient", "UpdateDescription", "TextToFind", "RescaleItemChances", "TextMustAlsoContain", "TextToReplaceWith", "FixItemProcs", "VerboseLogging" },
            ["LaserNoFalloff"] = new[] { "Enabled", "VerboseLogging" },
            ["WiderLaser"] = new[] { "Enabled", "RadiusMultiplier", "ExtraRadius", "ForceSmartCollision", "ScaleVisuals", "VisualMultiplier", "EffectNameFilter", "VerboseLogging" },
            ["LaserArmor"] = new[] { "Enabled", "ArmorBonus", "IncludeLaserBurst", "VerboseLogging" },
            ["LaserSecondary"] = new[] { "Enabled", "KeepFacingAimWhileSecondary", "Diagnostics" },
            ["DirectionalStep"] = new[] { "Enabled", "FallbackToFacing", "VerboseLogging" },
        };

        [Fact]
        public void LoadWritesEveryFeaturesSectionAtItsDefaultsKeepsAUsersValueAndLogsUnderEachFeature()
        {
            Load("[LaserCooldown]\nVerboseLogging = True\n");

            var sections = new Dictionary<string, List<string>>();
            string section = null, defaultValue = null;
            // Relies on each key line following its own "# Default value: " comment, so
            // defaultValue always holds that key's default when the key is read.
            foreach (var line in File.ReadAllLines(ConfigFile))
            {
                // A header such as "[WiderLaser]" starts a fresh key list and becomes the section
                // for the following lines.
                if (line.StartsWith("["))
                    sections[section = line.Trim('[', ']')] = new List<string>();
                else if (line.StartsWith("# Default value: "))
                    defaultValue = line.Substring("# Default value: ".Length);
                else if (!line.StartsWith("#") && line.Contains(" = "))
                {
                    var key = line.Substring(0, line.IndexOf(" = "));
                    // The + 3 skips the " = " separator, so "CooldownSeconds = 7" gives key
                    // "CooldownSeconds" and value "7".
                    var value = line.Substring(line.IndexOf(" = ") + 3);
                    sections[section].Add(key);
                    // The loaded "VerboseLogging = True" must survive; every other value must
                    // equal its default.
                    Assert.Equal(section == "LaserCooldown" && key == "VerboseLogging" ? "True" : defaultValue, value);
                }
            }
            // Sorted comparison fails on both a missing section and an extra one.
            Assert.Equal(Keys.Keys.OrderBy(k => k), sections.Keys.OrderBy(k => k));
            foreach (var feature in Keys)
            {
                Assert.Equal(feature.Value.OrderBy(k => k), sections[feature.Key].OrderBy(k => k));
                // The trailing space after the bracket keeps one feature name from matching a
                // longer one with the same prefix.
                Assert.Contains("[Info: FalseTweaks." + feature.Key + "] ", Log);
            }
            // Log is passed as the failure message so any error line shows up in the test output.
            Assert.True(!Log.Contains("[Error"), Log);
        }
    }
}
