/*
 * Adds a configurable armor bonus to the False Son body while any of its state machines is in a
 * laser state. Once the game loads, it collects the matching state types, finds the body index and
 * detours CharacterBody.RecalculateStats. Body start and destroy events keep a list of live False
 * Son bodies. FixedUpdate polls their state machines, and on each on/off change it updates the
 * static armored set and forces a stat recalculation, whose hook adds the bonus for bodies in that
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using MonoMod.RuntimeDetour;
using RoR2;

namespace FalseTweaks.Features
{
    /// <summary>
    /// Gives the False Son bonus armor while a laser state is active on any of
    /// its state machines. Laser states are matched by name; Laser Burst only
    /// counts when enabled in the config.
    /// </summary>
    internal class LaserArmor : Feature
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<float> armorBonus;
        private static ConfigEntry<bool> includeLaserBurst;
        private static ConfigEntry<bool> verbose;
        private static ManualLogSource log;

        /// <summary>
        /// Null until OnGameLoaded; FixedUpdate does nothing before then.
        /// </summary>
        private HashSet<Type> armorStates;
        private Hook recalcHook;
        private readonly List<Tracked> tracked = new List<Tracked>();
        /// <summary>
        /// Stays None if the prefab isn't found, and OnBodyStart then tracks nothing.
        /// </summary>
        private BodyIndex falseSonIndex = BodyIndex.None;

        // Bodies currently inside the laser. The RecalculateStats hook is static
        // and can't see this `Feature` instance.
        private static readonly HashSet<CharacterBody> armored = new HashSet<CharacterBody>();

        /// <summary>
        /// Per-body record. armorOn holds the last applied state, so stats are recalculated only
        /// when it changes.
        /// </summary>
        private class Tracked
        {
            public CharacterBody body;
            public EntityStateMachine[] machines;
            public bool armorOn;
        }

        protected override void Setup()
        {
            log = Logger;

            modEnabled = Config.Bind("General", "Enabled", true,
                "Give bonus armor while Laser of the Father is active.");
            armorBonus = Config.Bind("General", "ArmorBonus", 100f,
                "Armor added while the laser is active. 100 armor = 50% damage reduction.");
            includeLaserBurst = Config.Bind("General", "IncludeLaserBurst", false,
                "Also give the armor during Laser Burst (the alternate special). Off by default.");
            verbose = Config.Bind("Debug", "VerboseLogging", false,
                "Log when the armor turns on or off.");

            // Body events are subscribed at once, but bodies are tracked only after the load
            // handler has set falseSonIndex.
            RoR2Application.onLoad += OnGameLoaded;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            CharacterBody.onBodyDestroyGlobal += OnBodyDestroy;
        }

        private void OnDestroy()
        {
            RoR2Application.onLoad -= OnGameLoaded;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            CharacterBody.onBodyDestroyGlobal -= OnBodyDestroy;
            recalcHook?.Dispose();
            armored.Clear();
            tracked.Clear();
        }

        private void OnGameLoaded()
        {
            // The set is built once here, so IncludeLaserBurst takes effect at this point only,
            // not on later changes.
            armorStates = new HashSet<Type>(
                typeof(EntityState).Assembly.GetTypes().Where(IsArmorState));

            // Picks the first body prefab whose name starts with FalseSon and does not contain
            // Boss.
            var prefab = BodyCatalog.allBodyPrefabs
                .FirstOrDefault(p => p.name.StartsWith("FalseSon", StringComparison.OrdinalIgnoreCase)
                                  && p.name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) < 0);
            if (prefab)
                falseSonIndex = BodyCatalog.FindBodyIndex(prefab);
            else
                Logger.LogError("Couldn't find the False Son body prefab.");

            // Detour RecalculateStats so the armor is added after the game computes it.
            var target = typeof(CharacterBody).GetMethod(nameof(CharacterBody.RecalculateStats), Any, null, Type.EmptyTypes, null);
            if (target == null)
            {
                Logger.LogError("Could not find CharacterBody.RecalculateStats().");
                return;
            }
            var hook = typeof(LaserArmor).GetMethod(nameof(RecalculateStatsHook), BindingFlags.NonPublic | BindingFlags.Static);
            // The bonus is applied on top of the game's own result each time, so it is recomputed
            // on every recalculation rather than accumulating.
            recalcHook = new Hook(target, hook);

            Logger.LogInfo("Ready. Armor states: " + string.Join(", ", armorStates.Select(t => t.Name)));
        }

        private bool IsArmorState(Type t)
        {
            if (t.Namespace != "EntityStates.FalseSon") return false;
            if (!typeof(EntityState).IsAssignableFrom(t)) return false;
            if (t.Name.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) < 0) return false;
            // A FalseSon EntityState whose name contains Laser qualifies; one whose name also
            // contains Burst qualifies only with IncludeLaserBurst on.
            return includeLaserBurst.Value || t.Name.IndexOf("Burst", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private void OnBodyStart(CharacterBody body)
        {
            if (!body || falseSonIndex == BodyIndex.None || body.bodyIndex != falseSonIndex) return;
            // Ignores a body that is already tracked.
            for (int i = 0; i < tracked.Count; i++)
                if (tracked[i].body == body) return;
            // The state machines are captured once at start, and only these are checked later.
            tracked.Add(new Tracked { body = body, machines = body.GetComponents<EntityStateMachine>() });
        }

        private void OnBodyDestroy(CharacterBody body)
        {
            // Dropped from both collections so the hook no longer adds armor to it.
            armored.Remove(body);
            for (int i = tracked.Count - 1; i >= 0; i--)
                if (tracked[i].body == body) tracked.RemoveAt(i);
        }

        // Checks each tracked body and recalculates its stats when the armor
        // turns on or off.
        private void FixedUpdate()
        {
            if (armorStates == null) return;
            for (int i = tracked.Count - 1; i >= 0; i--)
            {
                var t = tracked[i];
                // A destroyed body tests false here; its entries are removed without a
                // recalculation.
                if (!t.body)
                {
                    armored.Remove(t.body);
                    tracked.RemoveAt(i);
                    continue;
                }

                // Turning Enabled off removes the armor on the next tick through the same change
                // path.
                bool on = modEnabled.Value && InArmorState(t);
                if (on == t.armorOn) continue;

                t.armorOn = on;
                if (on) armored.Add(t.body);
                else armored.Remove(t.body);
                if (verbose.Value) log.LogInfo("Laser armor " + (on ? "ON" : "OFF"));

                // The armored set is updated first because this call runs RecalculateStatsHook,
                // which reads it.
                t.body.RecalculateStats();
            }
        }

        private bool InArmorState(Tracked t)
        {
            foreach (var m in t.machines)
            {
                if (!m) continue;
                var state = m.state;
                if (state != null && armorStates.Contains(state.GetType()))
                    return true;
            }
            return false;
        }

        private static void RecalculateStatsHook(Action<CharacterBody> orig, CharacterBody self)
        {
            // The original runs first; the bonus is then added to the armor it just computed.
            orig(self);
            // The empty check skips the hash lookup for every other body.
            if (armored.Count == 0 || !armored.Contains(self)) return;
            ArmorAccess.Add(self, armorBonus.Value);
        }

        // Reads and writes CharacterBody.armor: through the property's getter
        // and setter when both exist, otherwise through the field or its
        // backing field with emitted IL.
        private static class ArmorAccess
        {
            private static readonly Func<CharacterBody, float> getArmor;
            private static readonly Action<CharacterBody, float> setArmor;
            private static bool warned;

            /// <summary>
            /// Runs once, on the first Add. If neither a property pair nor a field is found, both
            /// delegates stay null.
            /// </summary>
            static ArmorAccess()
            {
                try
                {
                    var prop = typeof(CharacterBody).GetProperty("armor", Any);
                    var getM = prop?.GetGetMethod(true);
                    var setM = prop?.GetSetMethod(true);
                    // Both accessors are needed; a property missing either one falls through to
                    // the field path.
                    if (getM != null && setM != null)
                    {
                        getArmor = (Func<CharacterBody, float>)Delegate.CreateDelegate(typeof(Func<CharacterBody, float>), getM);
                        setArmor = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), setM);
                        return;
                    }

                    // Tries a field named armor first, then the auto-property backing field.
                    var field = typeof(CharacterBody).GetField("armor", Any)
                             ?? typeof(CharacterBody).GetField("<armor>k__BackingField", Any);
                    if (field == null) return;

                    // Using CharacterBody as owner with skipVisibility lets the emitted IL access
                    // the field even when it isn't public.
                    var get = new DynamicMethod("GetArmor", typeof(float), new[] { typeof(CharacterBody) }, typeof(CharacterBody), true);
                    var gIl = get.GetILGenerator();
                    gIl.Emit(OpCodes.Ldarg_0);
                    gIl.Emit(OpCodes.Ldfld, field);
                    gIl.Emit(OpCodes.Ret);
                    getArmor = (Func<CharacterBody, float>)get.CreateDelegate(typeof(Func<CharacterBody, float>));

                    var set = new DynamicMethod("SetArmor", typeof(void), new[] { typeof(CharacterBody), typeof(float) }, typeof(CharacterBody), true);
                    var sIl = set.GetILGenerator();
                    sIl.Emit(OpCodes.Ldarg_0);
                    sIl.Emit(OpCodes.Ldarg_1);
                    sIl.Emit(OpCodes.Stfld, field);
                    sIl.Emit(OpCodes.Ret);
                    setArmor = (Action<CharacterBody, float>)set.CreateDelegate(typeof(Action<CharacterBody, float>));
                }
                catch (Exception e)
                {
                    log.LogError(e);
                }
            }

            public static void Add(CharacterBody body, float amount)
            {
                // Without accessors, the error is logged on the first call only and no armor is
                // added.
                if (getArmor == null || setArmor == null)
                {
                    if (!warned)
                    {
                        warned = true;
                        log.LogError("Couldn't access CharacterBody.armor.");
                    }
                    return;
                }

                // Example: if RecalculateStats left armor at 20 and ArmorBonus is 100, the body
                // ends with 120.
                float armor = getArmor(body);
                setArmor(body, armor + amount);

                if (verbose.Value)
                    log.LogInfo($"Armor {armor} -> {armor + amount}");
            }
        }
    }
}
