/*
 * Changes the proc coefficient of a character's laser ability and rewrites the text that shows
 * that coefficient. After the game loads, reflection finds the laser entity states,
 * BulletAttack.Fire(), the damage-processing methods, the Language.GetString overloads and the
 * tooltip body getter, and a MonoMod detour is placed on each one. The state hooks raise a shared
 * static depth counter while a laser state method runs. The bullet and damage hooks act only while
 * that counter is positive, writing the configured value into the bullet and into the DamageInfo.
 * The text hooks pass every returned string through FixDescription, which replaces the configured
 * text, rescales per-item percentages and caches the results. Setup must run first, because every
 * static hook reads the config entries it binds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using MonoMod.RuntimeDetour;

namespace FalseTweaks.Features
{
    /// <summary>
    /// One instance owns the detours; the hook methods themselves are static and share state
    /// through static fields.
    /// </summary>
    internal class LaserProc : Feature
    {
        /// <summary>
        /// These are bound in Setup and are static so the static hook methods can read them; they
        /// are null until Setup has run.
        /// </summary>
        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<float> procCoefficient;
        private static ConfigEntry<bool> updateDescription;
        private static ConfigEntry<string> descriptionFind;
        private static ConfigEntry<string> descriptionReplace;
        private static ConfigEntry<string> textMustAlsoContain;
        private static ConfigEntry<bool> rescaleItemChances;
        private static ConfigEntry<bool> fixItemProcs;
        private static ConfigEntry<bool> verbose;
        /// <summary>
        /// Copy of the instance Logger, so the static hooks can write to the log.
        /// </summary>
        private static ManualLogSource log;

        // Depth of the laser-firing stack.
        private static int laserDepth;

        /// <summary>
        /// DeclaredOnly makes GetMethod return null when a state does not override a method, so
        /// that state is skipped instead of hooking an inherited base method shared by many other
        /// states.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // Cap on the rewrite cache, so it doesn't grow unboundedly over a run.
        private const int MaxCachedRewrites = 32;
        /// <summary>
        /// The depth counter is positive during each of these calls, so a bullet fired from any of
        /// them counts as a laser bullet.
        /// </summary>
        private static readonly string[] HookedMethods = { "OnEnter", "FixedUpdate", "OnExit" };
        /// <summary>
        /// Detours installed by this instance; OnDestroy disposes them, which removes them from the
        /// target methods.
        /// </summary>
        private readonly List<Hook> hooks = new List<Hook>();

        // Per-text rewrite cache, so the per-frame tooltip path doesn't redo
        // string manipulation. Cleared when configuration changes.
        private static readonly Dictionary<string, string> rewriteCache
            = new Dictionary<string, string>();

        // Last logged proc coefficients, so verbose mode prints once per
        // distinct value instead of once per bullet per tick.
        private static float lastLoggedBulletProc = float.NaN;
        /// <summary>
        /// Starting at NaN makes the first comparison unequal, because NaN never equals anything,
        /// so the first value seen is always logged.
        /// </summary>
        private static float lastLoggedDamageProc = float.NaN;

        // Description tokens of the laser skill variants.
        private static readonly HashSet<string> descriptionTokens = new HashSet<string>();

        // Texts containing the search string, logged once in verbose mode so
        // you can craft a good TextToFind / TextMustAlsoContain setting.
        private static readonly HashSet<string> loggedTokens = new HashSet<string>();

        // A percentage after a colon in per-item chance lines: "Name: 45%",
        // "Name: 1.55%".
        private static readonly Regex itemPercentRegex = new Regex(
            @"(?<=:)(?<pre>(?:\s|<[^>]*>)*)(?<pct>\d+(?:\.\d+)?)%",
            RegexOptions.Compiled);
        // The N of "N to cap", where present.
        private static readonly Regex toCapRegex = new Regex(
            @"(?<cap>\d+)(?=(?:\s|<[^>]*>)*to cap)",
            RegexOptions.Compiled);

        /// <summary>
        /// With the defaults, TextToFind "0.45" and ProcCoefficient 1, the description shows "1.0"
        /// and item chances are scaled by 1 / 0.45, about 2.22.
        /// </summary>
        protected override void Setup()
        {
            log = Logger;
            modEnabled = Config.Bind("General", "Enabled", true,
                "Change the laser's proc coefficient.");
            procCoefficient = Config.Bind("General", "ProcCoefficient", 1f,
                "Proc coefficient of each hit of Laser of the Father.");
            updateDescription = Config.Bind("Description", "UpdateDescription", true,
                "Edit the skill description (lobby + in-game tooltip) to show the new proc coefficient.");
            descriptionFind = Config.Bind("Description", "TextToFind", "0.45",
                "Text in the skill description to replace. Turn on VerboseLogging to see the real description.");
            rescaleItemChances = Config.Bind("Description", "RescaleItemChances", true,
                "Also fix the per-item chance lines in the tooltip (e.g. \"Tri-Tip Dagger: 45% (23 to cap)\"), which another mod " +
                "calculates from the old proc coefficient. Scales them by ProcCoefficient / TextToFind.");
            textMustAlsoContain = Config.Bind("Description", "TextMustAlsoContain", "proc",
                "Fallback for when another mod changes the description: any text that contains TextToFind AND this word " +
                "(case-insensitive) is also edited. Leave empty to edit any text containing TextToFind.");
            descriptionReplace = Config.Bind("Description", "TextToReplaceWith", "",
                "What to replace it with. Leave empty to use ProcCoefficient (e.g. \"1\").");
            fixItemProcs = Config.Bind("General", "FixItemProcs", true,
                "Also set the proc coefficient on the damage itself when the laser hits, so on-hit items " +
                "(Tri-Tip Dagger, Ukulele, ...) use it. Turn off if it causes problems.");
            verbose = Config.Bind("Debug", "VerboseLogging", false,
                "Log the laser's proc coefficient changes and the raw skill description text.");
            // Clear the rewrite cache when the config changes.
            Config.SettingChanged += (object sender, SettingChangedEventArgs args) => { rewriteCache.Clear(); };

            // Hook installation waits for the game's load event, when the body catalog read by
            // FindDescriptionTokens is available.
            RoR2Application.onLoad += InstallHooks;
        }

        /// <summary>
        /// Unsubscribes first so a later load event cannot install hooks again. The list is then
        /// cleared so a second call disposes nothing twice, and so is the static rewrite cache, so
        /// a later load doesn't get texts rewritten with these settings.
        /// </summary>
        private void OnDestroy()
        {
            RoR2Application.onLoad -= InstallHooks;
            foreach (var hook in hooks)
            {
                hook.Dispose();
            }
            hooks.Clear();
            rewriteCache.Clear();
        }

        private void InstallHooks()
        {
            // Each installer runs on its own. If no laser states are found, the depth counter
            // never rises, so the bullet and damage hooks change nothing.
            InstallLaserHooks();
            InstallDamageHooks();
            InstallLanguageHooks();
            InstallTooltipHook();
            // This runs last. Until it fills descriptionTokens, FixDescription can match texts
            // only through the fallback word.
            FindDescriptionTokens();
        }

        private void InstallLaserHooks()
        {
            // Finds every EntityState subclass in that namespace whose name contains "Laser",
            // ignoring case. Each match gets the same hooks.
            var laserStates = typeof(EntityStates.EntityState).Assembly.GetTypes()
                .Where(t => t.Namespace == "EntityStates.FalseSon"
                    && typeof(EntityStates.EntityState).IsAssignableFrom(t)
                    && t.Name.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToArray();

            if (laserStates.Length == 0)
            {
                Logger.LogError("No Laser states found in EntityStates.FalseSon.");
                return;
            }

            var stateHook = typeof(LaserProc)
                .GetMethod(nameof(StateHook), BindingFlags.Static | BindingFlags.NonPublic);

            foreach (var stateType in laserStates)
            {
                foreach (string methodName in HookedMethods)
                {
                    var method = stateType.GetMethod(methodName, Declared);
                    if (method != null)
                    {
                        // One static StateHook serves every state type, because its self parameter
                        // is the base EntityState.
                        hooks.Add(new Hook(method, stateHook));
                    }
                }
            }

            // Only hook BulletAttack.Fire() specifically, not Fire(Ray).
            var fire = typeof(BulletAttack).GetMethod(
                "Fire", AnyInstance, null, Type.EmptyTypes, null);
            // If this lookup fails, the state hooks are already in place, so depth tracking runs
            // but no bullet is changed.
            if (fire == null)
            {
                Logger.LogError("Could not find BulletAttack.Fire().");
                return;
            }

            hooks.Add(new Hook(fire,
                typeof(LaserProc).GetMethod(nameof(BulletFireHook), BindingFlags.Static | BindingFlags.NonPublic)));
            Logger.LogInfo("Ready. Watching: " + string.Join(", ", laserStates.Select(t => t.Name)));
        }

        /// <summary>
        /// Only static string-returning overloads shaped (string) or (string, string) are hooked.
        /// If one hook fails, a warning is logged and the other overloads are still hooked.
        /// </summary>
        private void InstallLanguageHooks()
        {
            // Hook every static GetString overload that takes (token) or
            // (token, language) and returns a string.
            foreach (var method in typeof(Language).GetMethods(AnyStatic)
                .Where(x => x.Name == "GetString"))
            {
                if (method.ReturnType != typeof(string))
                {
                    continue;
                }

                var parameters = method.GetParameters();
                string hookName = null;
                // The hook is chosen by parameter shape, so the delegate type of GetStringHook1 or
                // GetStringHook2 matches the target method.
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                {
                    hookName = nameof(GetStringHook1);
                }
                else if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string)
                    && parameters[1].ParameterType == typeof(string))
                {
                    hookName = nameof(GetStringHook2);
                }

                if (hookName != null)
                {
                    try
                    {
                        hooks.Add(new Hook(method,
                            typeof(LaserProc).GetMethod(hookName, BindingFlags.Static | BindingFlags.NonPublic)));
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning(
                            $"Couldn't hook Language.GetString: {e.Message}");
                    }
                }
            }
        }

        private void InstallTooltipHook()
        {
            // TooltipProvider.bodyText is the tooltip body; edit it as well.
            var bodyGetter = typeof(RoR2.UI.TooltipProvider)
                .GetProperty("bodyText", AnyInstance)?.GetGetMethod(true);
            // A string return type is required so the method matches the delegate signature of
            // TooltipBodyHook.
            if (bodyGetter == null || bodyGetter.ReturnType != typeof(string))
            {
                Logger.LogInfo("TooltipProvider.bodyText not found; relying on Language.GetString only.");
                return;
            }

            try
            {
                hooks.Add(new Hook(bodyGetter,
                    typeof(LaserProc).GetMethod(nameof(TooltipBodyHook), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception e)
            {
                Logger.LogWarning(
                    $"Couldn't hook TooltipProvider.bodyText: {e.Message}");
            }
        }

        /// <summary>
        /// Uses the first body prefab whose name starts with "FalseSon" and does not contain
        /// "Boss". ApplyProcToLaserDamage applies the same name test to attackers. The Unity
        /// boolean checks treat missing objects as false.
        /// </summary>
        private void FindDescriptionTokens()
        {
            var body = BodyCatalog.allBodyPrefabs.FirstOrDefault(
                p => p.name.StartsWith("FalseSon", StringComparison.OrdinalIgnoreCase)
                    && p.name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) < 0);
            var locator = body ? body.GetComponent<SkillLocator>() : null;
            var family = locator && locator.special ? locator.special.skillFamily : null;
            if (!family)
            {
                Logger.LogWarning("Couldn't find False Son's special skill family; description won't be edited.");
                return;
            }

            foreach (var variant in family.variants)
            {
                var def = variant.skillDef;
                if (!def)
                {
                    continue;
                }

                // A variant with no state type gets "?", which does not contain "Laser", so its
                // token is never collected.
                string stateName = def.activationState.stateType?.Name ?? "?";
                if (verbose.Value)
                {
                    Logger.LogInfo($"Special variant '{def.skillName}': state={stateName}, description token={def.skillDescriptionToken}");
                }

                // Only variants that enter a state whose name contains "Laser" and have a
                // non-empty token give description tokens.
                if (stateName.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0
                    && !string.IsNullOrEmpty(def.skillDescriptionToken))
                {
                    descriptionTokens.Add(def.skillDescriptionToken);
                }
            }

            // With no tokens, tokenWanted is always false in FixDescription, so only the
            // TextMustAlsoContain fallback can select texts.
            if (descriptionTokens.Count == 0)
            {
                Logger.LogWarning("Laser skill's description token not found; description won't be edited.");
            }
        }

        /// <summary>
        /// A counter is used rather than a flag, so nested hooked calls unwind correctly. The
        /// finally block lowers it even if orig throws; without that, every later bullet would be
        /// treated as a laser bullet. The counter is static and shared by all laser state
        /// instances.
        /// </summary>
        private static void StateHook(Action<EntityStates.EntityState> orig, EntityStates.EntityState self)
        {
            laserDepth++;
            try
            {
                orig(self);
            }
            finally
            {
                laserDepth--;
            }
        }

        /// <summary>
        /// Candidates are void instance methods of HealthComponent or GlobalEventManager with one
        /// of four names, taking (DamageInfo) or (DamageInfo, GameObject).
        /// </summary>
        private void InstallDamageHooks()
        {
            // On-hit items (Tri-Tip Dagger, Ukulele, ...) use the
            // procCoefficient of the incoming DamageInfo, not of the bullet.
            // So while the laser fires, set it before the damage is taken.
            // The methods are found by name and parameter shape rather than
            // by hardcoded signatures.
            var candidates = new List<MethodInfo>();
            foreach (var type in new[] { typeof(HealthComponent), typeof(GlobalEventManager) })
            {
                foreach (var method in type.GetMethods(AnyInstance))
                {
                    if (method.ReturnType != typeof(void))
                    {
                        continue;
                    }

                    if (method.Name != "TakeDamage" && method.Name != "TakeDamageProcess"
                        && method.Name != "OnHitEnemy" && method.Name != "ProcessHitEnemy")
                    {
                        continue;
                    }

                    bool singleDamage = method.GetParameters().Length == 1
                        && method.GetParameters()[0].ParameterType == typeof(DamageInfo);
                    bool damageAndVictim = method.GetParameters().Length == 2
                        && method.GetParameters()[0].ParameterType == typeof(DamageInfo)
                        && method.GetParameters()[1].ParameterType == typeof(GameObject);

                    if (singleDamage || damageAndVictim)
                    {
                        candidates.Add(method);
                    }
                }
            }

            // Hook every candidate method with the hook matching its shape.
            foreach (var method in candidates)
            {
                string hookName = null;
                // A one-parameter method gets HealthDamageHook only when HealthComponent declares
                // it; a one-parameter method on GlobalEventManager is not hooked. Every
                // two-parameter candidate gets GlobalHitHook.
                if (method.GetParameters().Length == 1)
                {
                    hookName = method.DeclaringType == typeof(HealthComponent)
                        ? nameof(HealthDamageHook) : null;
                }
                else
                {
                    hookName = nameof(GlobalHitHook);
                }

                if (hookName != null)
                {
                    try
                    {
                        // If the Hook constructor throws, a warning is logged and the loop
                        // continues, so the other candidates are still hooked.
                        hooks.Add(new Hook(method,
                            typeof(LaserProc).GetMethod(hookName, BindingFlags.Static | BindingFlags.NonPublic)));
                        Logger.LogInfo($"Hooked {method.DeclaringType.Name}.{method.Name}");
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning(
                            $"Couldn't hook {method.DeclaringType.Name}.{method.Name}: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// The coefficient is set before orig, so orig and everything it calls see the new value.
        /// </summary>
        private static void HealthDamageHook(Action<HealthComponent, DamageInfo> orig, HealthComponent self, DamageInfo damageInfo)
        {
            ApplyProcToLaserDamage(damageInfo);
            orig(self, damageInfo);
        }

        private static void GlobalHitHook(Action<GlobalEventManager, DamageInfo, GameObject> orig, GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
        {
            ApplyProcToLaserDamage(damageInfo);
            orig(self, damageInfo, victim);
        }

        /// <summary>
        /// The depth check comes first, so damage dealt outside a laser state returns at once.
        /// </summary>
        private static void ApplyProcToLaserDamage(DamageInfo damageInfo)
        {
            if (laserDepth <= 0 || damageInfo == null)
            {
                return;
            }

            if (!modEnabled.Value || !fixItemProcs.Value)
            {
                return;
            }

            var attacker = damageInfo.attacker;
            if (!attacker)
            {
                return;
            }

            var body = attacker.GetComponent<CharacterBody>();
            // The attacker's GameObject name must start with "FalseSon" and must not contain
            // "Boss", the same test FindDescriptionTokens applies to prefabs. Other attackers that
            // hit during the laser are left alone.
            if (!body || !body.gameObject.name.StartsWith("FalseSon", StringComparison.OrdinalIgnoreCase)
                || body.gameObject.name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            float newValue = procCoefficient.Value;
            // When the value already matches, the method returns without writing or logging.
            if (damageInfo.procCoefficient == newValue)
            {
                return;
            }

            // Logs only when the incoming value differs from the last one logged, so a steady
            // stream of identical hits logs once.
            if (verbose.Value && damageInfo.procCoefficient != lastLoggedDamageProc)
            {
                lastLoggedDamageProc = damageInfo.procCoefficient;
                log.LogInfo($"Laser damage proc coefficient: {damageInfo.procCoefficient} -> " +
                    $"{newValue} (logged once per distinct value)");
            }
            damageInfo.procCoefficient = newValue;
        }

        private static void BulletFireHook(Action<BulletAttack> orig, BulletAttack self)
        {
            // Only bullets fired while the depth counter is positive get the new value. It is
            // written into the BulletAttack before orig fires it.
            if (modEnabled.Value && laserDepth > 0)
            {
                float original = self.procCoefficient;
                self.procCoefficient = procCoefficient.Value;
                if (verbose.Value && original != lastLoggedBulletProc)
                {
                    lastLoggedBulletProc = original;
                    log.LogInfo($"Laser proc coefficient: {original} -> {self.procCoefficient} " +
                        $"(logged once per distinct value)");
                }
            }
            orig(self);
        }

        private static string GetStringHook1(Func<string, string> orig, string token)
        {
            // The original string is fetched first and then filtered. The token is passed on so
            // FixDescription can match by token.
            return FixDescription(token, orig(token));
        }

        private static string GetStringHook2(Func<string, string, string> orig, string token, string language)
        {
            return FixDescription(token, orig(token, language));
        }

        // Rescales the per-item chance lines ("Name: XX%" and "N to cap"),
        // which another mod computes from the old proc coefficient, by the
        // given ratio. Lines with percentages of 100 or more are left alone.
        private static string RescaleItemChances(string text, float ratio)
        {
            // A zero, negative, NaN or infinite ratio returns the text unchanged.
            if (ratio <= 0 || float.IsNaN(ratio) || float.IsInfinity(ratio))
            {
                return text;
            }

            // Each line is handled on its own and only the first "colon then percentage" match in
            // a line is rescaled. Joining with "\n" again keeps any "\r" that stayed at the end of
            // a line.
            var lines = text.Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                var match = itemPercentRegex.Match(lines[li]);
                if (!match.Success)
                {
                    continue;
                }

                // Splice in the replacement texts with StringBuilder, altered
                // pieces in reverse index order so earlier indices stay valid.
                var pieces = new List<KeyValuePair<Group, string>>();
                var pctGroup = match.Groups["pct"];
                // A percentage that fails to parse skips the line.
                if (!float.TryParse(pctGroup.Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float oldPct)
                    || oldPct >= 100f)
                {
                    continue;
                }

                // The new value is capped at 100. Example: "45%" with ratio 2.22 gives 100.0,
                // printed as "100". "1.55%" with ratio 2 gives "3.10", because the two decimals
                // are kept.
                float newPct = Math.Min(100f, oldPct * ratio);
                // Preserve the original decimal count.
                int dot = pctGroup.Value.IndexOf('.');
                int decimals = dot >= 0 ? pctGroup.Value.Length - dot - 1 : 0;
                string newPctText = Math.Round(newPct, decimals)
                    .ToString("F" + decimals, CultureInfo.InvariantCulture);
                pieces.Add(new KeyValuePair<Group, string>(pctGroup, newPctText));

                // The cap count is searched for in the same line, so "N to cap" is rescaled only
                // on lines whose percentage was rescaled.
                var capMatch = toCapRegex.Match(lines[li]);
                if (capMatch.Success && int.TryParse(capMatch.Groups["cap"].Value,
                        out int oldCap))
                {
                    // The count is derived from the unclamped old percentage and the ratio, not
                    // from the printed new percentage.
                    pieces.Add(new KeyValuePair<Group, string>(
                        capMatch.Groups["cap"],
                        RescaleStacksToCap(oldPct, oldCap, ratio).ToString()));
                }

                var builder = new StringBuilder(lines[li]);
                foreach (var kv in pieces.OrderByDescending(p => p.Key.Index))
                {
                    builder.Remove(kv.Key.Index, kv.Key.Length);
                    builder.Insert(kv.Key.Index, kv.Value);
                }
                lines[li] = builder.ToString();
            }

            return string.Join("\n", lines);
        }

        // Re-derives the "N to cap" count: finds the per-stack percentage
        // whose ceil(100 / perStack) gives the displayed count, then
        // recomputes the count with the ratio applied. Falls back to scaling
        // the displayed count directly.
        private static int RescaleStacksToCap(float oldTotalPct, int oldStacksToCap, float ratio)
        {
            // Tries 1 to 500 stacks. Example: 45% and 23 to cap gives no match until s = 10, where
            // the per-stack value is 4.5 and ceil(22.22) = 23. With ratio 2.22 the new per-stack
            // value is 10.0, and ceil(10 - 0.001) = 10. The small subtractions keep float error
            // from pushing exact quotients up by one.
            for (int s = 1; s <= 500; s++)
            {
                float perStack = oldTotalPct / s;
                if (perStack <= 0)
                {
                    // Happens only when the old percentage is 0; the code then falls back to
                    // direct scaling.
                    break;
                }
                if ((int)Math.Ceiling(100f / perStack - 0.0001f) == oldStacksToCap)
                {
                    return Math.Max(1, (int)Math.Ceiling(
                        100f / (perStack * ratio) - 0.001f));
                }
            }
            // Fallback example: 23 to cap with ratio 2.22 gives round(10.35) = 10. Max keeps the
            // count at least 1.
            return Math.Max(1, (int)Math.Round(oldStacksToCap / ratio));
        }

        private static string TooltipBodyHook(Func<RoR2.UI.TooltipProvider, string> orig, RoR2.UI.TooltipProvider self)
        {
            // The getter has no token, so tooltip text can be edited only through the
            // TextMustAlsoContain fallback.
            return FixDescription(null, orig(self));
        }

        // Replaces the configured text in the laser's description (matched
        // by token or by the fallback word) with the new proc coefficient,
        // and optionally rescales the per-item chance lines.
        private static string FixDescription(string token, string text)
        {
            // The cheapest checks come first, because this runs for every GetString call and every
            // tooltip read.
            if (!modEnabled.Value || !updateDescription.Value
                || string.IsNullOrEmpty(text))
            {
                return text;
            }

            string find = descriptionFind.Value;
            // The search is ordinal and case-sensitive. An empty TextToFind turns editing off.
            if (string.IsNullOrEmpty(find) || text.IndexOf(find, StringComparison.Ordinal) < 0)
            {
                return text;
            }

            // Either test is enough. An empty TextMustAlsoContain makes every text containing
            // TextToFind qualify.
            bool tokenWanted = token != null && descriptionTokens.Contains(token);
            string also = textMustAlsoContain.Value;
            bool textWanted = string.IsNullOrEmpty(also)
                || text.IndexOf(also, StringComparison.OrdinalIgnoreCase) >= 0;

            if (verbose.Value)
            {
                // The key joins the token and the full text, so each distinct text is logged once
                // even when it is requested every frame.
                string logKey = (token ?? "tooltip") + "|" + text;
                if (loggedTokens.Add(logKey))
                {
                    log.LogInfo($"Text containing '{find}' (token: {token ?? "none/tooltip"}, " +
                        $"tokenMatch: {tokenWanted}, textMatch: {textWanted}): {text}");
                }
            }

            if (!tokenWanted && !textWanted)
            {
                return text;
            }

            // The cache is keyed by input text only and is checked after the match tests, so texts
            // that do not match never enter it.
            if (rewriteCache.TryGetValue(text, out string cached))
            {
                return cached;
            }

            // The default format gives 1 → "1.0", 0.5 → "0.5" and 0.333 → "0.33", using invariant
            // culture so the decimal point is always ".".
            string replacement = !string.IsNullOrEmpty(descriptionReplace.Value)
                ? descriptionReplace.Value
                : procCoefficient.Value.ToString("0.0#", CultureInfo.InvariantCulture);
            // Every occurrence of TextToFind is replaced, not only the first.
            string result = text.Replace(find, replacement);

            if (rescaleItemChances.Value && result != text)
            {
                // The old coefficient is the text that was replaced.
                if (float.TryParse(find, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float oldCoefficient)
                    && oldCoefficient > 0 && procCoefficient.Value > 0)
                {
                    result = RescaleItemChances(result,
                        procCoefficient.Value / oldCoefficient);
                }
            }

            // When the cache is full it is emptied completely rather than evicting one entry, then
            // the new result is stored.
            if (rewriteCache.Count >= MaxCachedRewrites)
            {
                rewriteCache.Clear();
            }
            rewriteCache[text] = result;
            return result;
        }
    }
}
