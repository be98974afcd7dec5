/*
 * Widens a boss laser's bullet hits and, optionally, enlarges its effects by detouring game
 * methods at runtime. Setup binds the settings and waits for the game's load event. InstallHooks
 * then wraps OnEnter, FixedUpdate and OnExit of every matching laser state, so a shared counter
 * shows when laser code is running. Separate detours on BulletAttack.Fire and on both
 * EffectManager.SpawnEffect overloads read that counter, and only while it is positive do they
 * change the bullet's radius and collision mode or the effect's scale before calling the original.
 * Effect name matches are cached per prefab or per index, and the caches are cleared whenever any
 * setting changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using MonoMod.RuntimeDetour;

namespace FalseTweaks.Features
{
    // Hooks every EntityStates.FalseSon state whose name contains "Laser". While one of those
    // states is running, each BulletAttack.Fire() gets a bigger radius (and optionally
    // smartCollision), and matching effects spawned through EffectManager.SpawnEffect are scaled.
    //
    // Two settings:
    //   RadiusMultiplier - scales the laser's own radius.
    //   ExtraRadius      - meters added after the multiplier, which also covers a laser whose
    //                      base radius is 0.
    internal class WiderLaser : Feature
    {
        /// <summary>
        /// Only methods the state type declares itself are found. A state that inherits one of
        /// these methods without overriding it is skipped for that method, and a shared base method
        /// is never detoured.
        /// </summary>
        private const BindingFlags Declared =
            BindingFlags.Public |
            BindingFlags.NonPublic |
            BindingFlags.Instance |
            BindingFlags.DeclaredOnly;

        /// <summary>
        /// Every detour installed, kept so OnDestroy can dispose them all.
        /// </summary>
        private readonly List<Hook> hooks = new List<Hook>();

        /// <summary>
        /// Only bullets fired from inside one of these methods count as laser bullets. A bullet
        /// fired from any other method of the state is left alone.
        /// </summary>
        private static readonly string[] HookedMethods = new[] { "OnEnter", "FixedUpdate", "OnExit" };

        /// <summary>
        /// Static because the detour targets are static methods that read these entries.
        /// </summary>
        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<float> radiusMultiplier;
        private static ConfigEntry<float> extraRadius;
        private static ConfigEntry<bool> forceSmartCollision;
        private static ConfigEntry<bool> scaleVisuals;
        private static ConfigEntry<float> visualMultiplier;
        private static ConfigEntry<string> effectFilter;
        private static ConfigEntry<bool> verbose;

        private static ManualLogSource log;

        // How many hooked state methods are currently running. Bullets and effects are only
        // touched while this is positive.
        private static int laserDepth;

        /// <summary>
        /// The last EffectData scaled and the scale it was given. ScaleEffect uses them to tell
        /// when the same object arrives again unchanged.
        /// </summary>
        private static RoR2.EffectData lastScaledData;
        private static float lastScaledValue;

        /// <summary>
        /// Empty until RebuildFilter runs, so nothing matches before then.
        /// </summary>
        private static string[] filterTerms = new string[0];

        // Name -> does it match. Worked out once per prefab or effect index, then looked up.
        private static readonly Dictionary<UnityEngine.GameObject, bool> matchByPrefab = new Dictionary<UnityEngine.GameObject, bool>();
        private static readonly Dictionary<int, bool> matchByIndex = new Dictionary<int, bool>();

        /// <summary>
        /// Hooks are not installed here but when RoR2Application.onLoad fires, after all settings
        /// are bound.
        /// </summary>
        protected override void Setup()
        {
            log = Logger;

            modEnabled = Config.Bind("General", "Enabled", true,
                "Widen the hit detection of Laser of the Father.");
            radiusMultiplier = Config.Bind("General", "RadiusMultiplier", 1.5f,
                "The laser's hit radius is multiplied by this (1.5 = 50% wider).");
            extraRadius = Config.Bind("General", "ExtraRadius", 0f,
                "Meters added to the radius after the multiplier. Useful if the laser's base " +
                "radius is 0, where a multiplier does nothing.");
            forceSmartCollision = Config.Bind("General", "ForceSmartCollision", true,
                "Turn on the bullet attack's smartCollision so its radius is used as a sphere " +
                "cast against characters (a ray still handles terrain). If the laser already " +
                "uses it, this changes nothing.");

            scaleVisuals = Config.Bind("Visuals", "ScaleVisuals", true,
                "Also scale the laser's visual effects (best effort).");
            visualMultiplier = Config.Bind("Visuals", "VisualMultiplier", 1.5f,
                "Scale multiplier applied to matching effects spawned while the laser is active.");
            effectFilter = Config.Bind("Visuals", "EffectNameFilter", "laser",
                "Comma-separated, case-insensitive. Only effects whose prefab name contains one " +
                "of these are scaled. Turn on VerboseLogging to see the real effect names.");

            verbose = Config.Bind("Debug", "VerboseLogging", false,
                "Log the laser's radius and every effect spawned while the laser is active.");

            RebuildFilter();

            // Any setting change rebuilds the filter and clears both caches, not only a change to
            // EffectNameFilter.
            Config.SettingChanged += delegate { RebuildFilter(); };

            RoR2.RoR2Application.onLoad += InstallHooks;
        }

        private static void RebuildFilter()
        {
            // Example: " Laser, ,Beam " splits into " Laser", " " and "Beam ", which trim to
            // "Laser", "" and "Beam". The empty term is then dropped, leaving two terms. An empty
            // filter leaves no terms, so no effect is ever scaled.
            filterTerms = effectFilter.Value
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Trim())
                .Where(f => f.Length > 0)
                .ToArray();

            // The answers worked out for the old filter are no longer right.
            matchByPrefab.Clear();
            matchByIndex.Clear();
        }

        /// <summary>
        /// Case-insensitive substring test against each term. A null or empty name never matches,
        /// which is also the result when an effect's name can't be looked up.
        /// </summary>
        private static bool NameMatchesFilter(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < filterTerms.Length; i++)
            {
                if (name.IndexOf(filterTerms[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Unsubscribing first stops a later load event from installing new hooks. Disposing each
        /// Hook undoes its detour.
        /// </summary>
        private void OnDestroy()
        {
            RoR2.RoR2Application.onLoad -= InstallHooks;
            foreach (Hook hook in hooks)
            {
                hook.Dispose();
            }
            hooks.Clear();
        }

        private void InstallHooks()
        {
            // Searches the assembly that holds EntityState for types in EntityStates.FalseSon that
            // derive from EntityState and have "Laser" in their name, in any case.
            Type[] states = typeof(EntityState).Assembly.GetTypes()
                .Where(t => t.Namespace == "EntityStates.FalseSon"
                            && typeof(EntityState).IsAssignableFrom(t)
                            && t.Name.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToArray();

            if (states.Length == 0)
            {
                Logger.LogError("No Laser states found in EntityStates.FalseSon. Nothing hooked.");
                return;
            }

            MethodInfo stateTarget = typeof(WiderLaser).GetMethod(nameof(StateHook),
                BindingFlags.NonPublic | BindingFlags.Static);

            foreach (Type state in states)
            {
                foreach (string methodName in HookedMethods)
                {
                    MethodInfo method = state.GetMethod(methodName, Declared);
                    // Null when the state doesn't declare that method itself, so that method is
                    // skipped for that state.
                    if (method == null) continue;
                    // All state methods share one static StateHook. Its orig delegate takes the
                    // instance as an EntityState, which lets one target fit every state type.
                    hooks.Add(new Hook(method, stateTarget));
                }
            }

            // Only the parameterless overload of Fire is hooked. If it is missing, the state hooks
            // stay in place, but no bullet is widened and no effect hooks are installed.
            MethodInfo fire = typeof(RoR2.BulletAttack).GetMethod("Fire",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, Type.EmptyTypes, null);
            if (fire == null)
            {
                Logger.LogError("Could not find BulletAttack.Fire().");
                return;
            }

            hooks.Add(new Hook(fire, typeof(WiderLaser).GetMethod(nameof(BulletFireHook),
                BindingFlags.NonPublic | BindingFlags.Static)));

            InstallEffectHooks();
            Logger.LogInfo("Ready. Watching: " + string.Join(", ", states.Select(t => t.Name)));
        }

        private void InstallEffectHooks()
        {
            var methods = typeof(RoR2.EffectManager).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(x => x.Name == "SpawnEffect");
            foreach (MethodInfo method in methods)
            {
                ParameterInfo[] parameters = method.GetParameters();
                // Only three-argument void overloads whose second parameter is EffectData are
                // accepted. The first parameter type picks the prefab hook or the index hook, and
                // any other type is skipped.
                if (parameters.Length != 3) continue;
                if (parameters[1].ParameterType != typeof(RoR2.EffectData)) continue;
                if (method.ReturnType != typeof(void)) continue;

                string hookName;
                if (parameters[0].ParameterType == typeof(UnityEngine.GameObject)) hookName = nameof(SpawnEffectPrefabHook);
                else if (parameters[0].ParameterType == typeof(RoR2.EffectIndex)) hookName = nameof(SpawnEffectIndexHook);
                else continue;

                // A failing overload is logged and skipped, so the other overload can still be
                // hooked.
                try
                {
                    hooks.Add(new Hook(method, typeof(WiderLaser).GetMethod(hookName,
                        BindingFlags.NonPublic | BindingFlags.Static)));
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Couldn't hook EffectManager.SpawnEffect(" + parameters[0].ParameterType.Name + ", ...): " + e.Message);
                }
            }
        }

        /// <summary>
        /// Counts nesting instead of setting a flag, so when one hooked method calls another, the
        /// inner return doesn't clear the mark. For example, depth goes 1, 2, back to 1, then 0.
        /// The finally keeps the count right if orig throws.
        /// </summary>
        private static void StateHook(Action<EntityState> orig, EntityState self)
        {
            laserDepth++;
            try { orig(self); }
            finally { laserDepth--; }
        }

        private static void SpawnEffectPrefabHook(Action<UnityEngine.GameObject, RoR2.EffectData, bool> orig,
            UnityEngine.GameObject prefab, RoR2.EffectData data, bool transmit)
        {
            // The Unity bool test on prefab also rejects a destroyed object. The original
            // SpawnEffect always runs afterwards, with scaled data when a match was found.
            if (laserDepth > 0 && prefab && data != null && modEnabled.Value && scaleVisuals.Value)
            {
                if (!matchByPrefab.TryGetValue(prefab, out bool match))
                {
                    match = NameMatchesFilter(prefab.name);
                    matchByPrefab[prefab] = match;
                }
                // The name is passed only when verbose logging is on, because ScaleEffect logs
                // whenever it receives a name.
                ScaleEffect(data, match, verbose.Value ? prefab.name : null);
            }
            orig(prefab, data, transmit);
        }

        private static void SpawnEffectIndexHook(Action<RoR2.EffectIndex, RoR2.EffectData, bool> orig,
            RoR2.EffectIndex index, RoR2.EffectData data, bool transmit)
        {
            if (laserDepth > 0 && data != null && modEnabled.Value && scaleVisuals.Value)
            {
                int key = (int)index;
                string name = null;
                if (!matchByIndex.TryGetValue(key, out bool match))
                {
                    // A lookup failure is swallowed and leaves the name null, so that index is
                    // cached as not matching.
                    try { name = RoR2.EffectCatalog.GetEffectDef(index)?.prefabName; } catch { }
                    match = NameMatchesFilter(name);
                    matchByIndex[key] = match;
                }
                // On a cache hit the name wasn't fetched, so here it is looked up only for the
                // log.
                if (verbose.Value && name == null)
                {
                    try { name = RoR2.EffectCatalog.GetEffectDef(index)?.prefabName; } catch { }
                }
                ScaleEffect(data, match, name);
            }
            orig(index, data, transmit);
        }

        private static void ScaleEffect(RoR2.EffectData data, bool match, string nameForLog)
        {
            if (verbose.Value && nameForLog != null)
                log.LogInfo($"Effect during laser: '{nameForLog}' (scale {data.scale})");

            // Non-matching effects are still logged above, so their names can be copied into the
            // filter.
            if (!match) return;

            // Do not compound on the same EffectData we have already scaled.
            if (ReferenceEquals(data, lastScaledData) && data.scale == lastScaledValue) return;

            // A scale of 0 or less is treated as 1, so an unset scale still grows. Example with
            // multiplier 1.5: scale 0 becomes 1.5, and scale 2 becomes 3.
            data.scale = (data.scale > 0f ? data.scale : 1f) * visualMultiplier.Value;
            // If the same object returns with this scale it is skipped. If its scale changed in
            // between, it is scaled again.
            lastScaledData = data;
            lastScaledValue = data.scale;

            if (verbose.Value) log.LogInfo($"  -> scaled to {data.scale}");
        }

        private static void BulletFireHook(Action<RoR2.BulletAttack> orig, RoR2.BulletAttack self)
        {
            // Applies to any BulletAttack fired while a hooked laser method is running. The
            // original values are kept only for the log.
            if (laserDepth > 0 && modEnabled.Value)
            {
                float originalRadius = self.radius;
                bool originalSmart = self.smartCollision;

                // Example: base radius 2, multiplier 1.5 and extra 0.5 give 3.5. A base radius of
                // 0 gives just the extra 0.5.
                self.radius = (originalRadius * radiusMultiplier.Value) + extraRadius.Value;
                if (forceSmartCollision.Value)
                {
                    self.smartCollision = true;
                }

                if (verbose.Value)
                {
                    log.LogInfo($"Laser bullet attack radius: {originalRadius} -> {self.radius}, " +
                                $"smartCollision: {originalSmart} -> {self.smartCollision}, " +
                                $"maxDistance: {self.maxDistance}");
                }
            }
            // The original Fire always runs, whether or not the bullet was changed.
            orig(self);
        }
    }
}
