/*
 * Redirects the False Son's Step dash toward the movement input or the facing direction instead of
 * the camera. After the game loads, it finds every state in the EntityStates.FalseSon namespace
 * whose name contains Step, builds accessors for their dashVector field and detours their
 * parameterless void methods to StepHook. On the first hooked call for a state instance, StepHook
 * picks a direction and stores it for that instance. Every hooked call then runs with the input
 * bank's aimDirection temporarily set to that direction, and afterwards dashVector is rescaled
 * onto it. Settings, the logger and lookup tables are static so the shared static hook can reach
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace FalseTweaks.Features
{
    /// <summary>
    /// Makes the False Son's Step states dash toward the movement input instead
    /// of the camera aim. While one of the state's methods runs, the input bank's
    /// aimDirection is pointed at the chosen direction and restored afterwards.
    /// </summary>
    internal class DirectionalStep : Feature
    {
        /// <summary>
        /// DeclaredOnly limits the second hooking pass to methods the Step type itself declares,
        /// not inherited ones.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic
                                            | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic
                                               | BindingFlags.Instance;

        /// <summary>
        /// These lifecycle methods are looked up including inherited ones, and are hooked only if
        /// their declaring type is in the FalseSon namespace.
        /// </summary>
        private static readonly string[] StandardMethods =
        {
            "OnEnter", "FixedUpdate", "Update", "OnExit"
        };

        /// <summary>
        /// Static because StepHook is a static detour target with no access to the component
        /// instance.
        /// </summary>
        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<bool> fallbackToFacing;
        private static ConfigEntry<bool> verbose;
        private static ManualLogSource log;

        // The direction is chosen on the first hooked call for each state
        // instance and reused for every later call of that state.
        private static readonly ConditionalWeakTable<EntityState, LockedDirection> locked
            = new ConditionalWeakTable<EntityState, LockedDirection>();

        /// <summary>
        /// A reference type, so the table hands back the same object on each call and fixLogged can
        /// be updated in place.
        /// </summary>
        private sealed class LockedDirection
        {
            public Vector3 value;     // decided once, applied every tick after
            /// <summary>
            /// Limits the dashVector log line to once per state instance.
            /// </summary>
            public bool fixLogged;
        }

        /// <summary>
        /// Filled in InstallHooks; StepHook checks it so hooked methods shared with other state
        /// types run unchanged for them.
        /// </summary>
        private static readonly HashSet<Type> stepTypes = new HashSet<Type>();

        // Accessors for the dashVector field on each Step state, built once per type.
        private class DashAccess
        {
            public Func<EntityState, Vector3> Get;
            public Action<EntityState, Vector3> Set;
        }

        /// <summary>
        /// Keyed by the concrete state type; a type missing here gets no dashVector rewrite.
        /// </summary>
        private static readonly Dictionary<Type, DashAccess> dashAccess
            = new Dictionary<Type, DashAccess>();

        // Hand-written IL getter and setter for the field.
        private static DashAccess BuildDashAccess(FieldInfo field, Type owner)
        {
            // Passing owner with skipVisibility lets the emitted code read a non-public field, and
            // Castclass turns the EntityState argument into the declaring type before the field
            // access.
            var getDm = new DynamicMethod("GetDashVector", typeof(Vector3),
                new[] { typeof(EntityState) }, owner, true);
            var gil = getDm.GetILGenerator();
            gil.Emit(OpCodes.Ldarg_0);
            gil.Emit(OpCodes.Castclass, owner);
            gil.Emit(OpCodes.Ldfld, field);
            gil.Emit(OpCodes.Ret);

            var setDm = new DynamicMethod("SetDashVector", typeof(void),
                new[] { typeof(EntityState), typeof(Vector3) }, owner, true);
            var sil = setDm.GetILGenerator();
            sil.Emit(OpCodes.Ldarg_0);
            sil.Emit(OpCodes.Castclass, owner);
            sil.Emit(OpCodes.Ldarg_1);
            sil.Emit(OpCodes.Stfld, field);
            sil.Emit(OpCodes.Ret);

            return new DashAccess
            {
                Get = (Func<EntityState, Vector3>)getDm.CreateDelegate(typeof(Func<EntityState, Vector3>)),
                Set = (Action<EntityState, Vector3>)setDm.CreateDelegate(typeof(Action<EntityState, Vector3>))
            };
        }

        /// <summary>
        /// Types without a Vector3 dashVector are skipped silently; a failure to build accessors
        /// only warns and leaves that type out of dashAccess.
        /// </summary>
        private static void FindDashFields(Action<string> warn)
        {
            foreach (var t in stepTypes)
            {
                var f = t.GetField("dashVector", AnyInstance);
                if (f == null || f.FieldType != typeof(Vector3)) continue;
                try { dashAccess[t] = BuildDashAccess(f, t); }
                catch (Exception e) { warn("Couldn't access " + t.Name + ".dashVector: " + e.Message); }
            }
        }

        // Overwrite dashVector with `dir` at its current speed. Returns what it
        // was, or null if nothing was changed.
        private static Vector3? ForceDashVector(EntityState state, Vector3 dir)
        {
            // The original magnitude is kept: a dashVector of (0, 0, 10) with dir (1, 0, 0)
            // becomes (10, 0, 0). A near-zero vector is left alone because it has no speed to
            // keep, and a vector already within 0.001 of the target returns null, so no write and
            // no log happen.
            if (!dashAccess.TryGetValue(state.GetType(), out var access)) return null;
            var current = access.Get(state);
            float speed = current.magnitude;
            if (speed < 0.0001f) return null;
            var forced = dir * speed;
            if ((current - forced).sqrMagnitude < 1e-6f) return null;
            access.Set(state, forced);
            return current;
        }

        protected override void Setup()
        {
            // Copied to a static field for StepHook and the other static helpers.
            log = Logger;

            modEnabled = Config.Bind("General", "Enabled", true,
                "Dash toward your movement input instead of the camera aim.");
            fallbackToFacing = Config.Bind("General", "FallbackToFacing", true,
                "If no movement key is held, dash the way the character is facing. "
              + "If false, falls back to the camera direction (vanilla behaviour).");
            verbose = Config.Bind("Debug", "VerboseLogging", false,
                "Log the chosen dash direction each time you dash.");

            // Hooking waits until the game has finished loading.
            RoR2Application.onLoad += InstallHooks;
        }

        /// <summary>
        /// Undoes Setup and InstallHooks: it unsubscribes and disposes every detour, so the
        /// original methods run again.
        /// </summary>
        private void OnDestroy()
        {
            RoR2Application.onLoad -= InstallHooks;
            foreach (var h in hooks) h.Dispose();
            hooks.Clear();
        }

        private readonly List<Hook> hooks = new List<Hook>();

        private void InstallHooks()
        {
            // The candidates are every EntityState subclass in the EntityStates.FalseSon namespace
            // of the game's assembly.
            var states = typeof(EntityState).Assembly.GetTypes()
                .Where(t => t.Namespace == "EntityStates.FalseSon" && typeof(EntityState).IsAssignableFrom(t))
                .ToArray();

            // This is a case-insensitive substring match on the type name; if nothing matches, the
            // error lists all FalseSon states and no hooks are made.
            foreach (var t in states.Where(t => t.Name.IndexOf("Step", StringComparison.OrdinalIgnoreCase) >= 0))
                stepTypes.Add(t);
            if (stepTypes.Count == 0)
            {
                Logger.LogError("No 'Step' state found. FalseSon states present: "
                    + string.Join(", ", states.Select(t => t.Name)));
                return;
            }

            // Must run after stepTypes is filled, since it only looks at those types.
            FindDashFields(msg => Logger.LogWarning(msg));

            var stepHook = typeof(DirectionalStep).GetMethod(nameof(StepHook),
                BindingFlags.Static | BindingFlags.NonPublic);
            // Stops the same method from being hooked twice when both loops below find it.
            var hooked = new HashSet<MethodBase>();
            var hookedNames = new List<string>();

            void TryHook(MethodInfo m)
            {
                // Only non-abstract, non-generic instance methods fit StepHook's (orig, self)
                // signature.
                if (m == null || m.IsAbstract || m.IsGenericMethod || m.IsStatic) return;
                if (!hooked.Add(m)) return;
                try
                {
                    hooks.Add(new Hook(m, stepHook));
                    hookedNames.Add(m.DeclaringType.Name + "." + m.Name);
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Couldn't hook {m.DeclaringType.Name}.{m.Name}: {e.Message}");
                }
            }

            // The first pass takes the standard lifecycle methods, inherited or not, when they are
            // parameterless, return void and are declared in the FalseSon namespace. The second
            // pass takes every other parameterless void method the type declares.
            foreach (var t in stepTypes)
            {
                foreach (var name in StandardMethods)
                {
                    var m = t.GetMethod(name, AnyInstance, null, Type.EmptyTypes, null);
                    if (m != null && m.ReturnType == typeof(void) && m.DeclaringType.Namespace == "EntityStates.FalseSon")
                    {
                        TryHook(m);
                    }
                }
                foreach (var m in t.GetMethods(Declared))
                {
                    // Skips compiler-marked special methods such as property and event accessors.
                    if (m.IsSpecialName) continue;
                    if (m.ReturnType != typeof(void)) continue;
                    if (m.GetParameters().Length != 0) continue;
                    TryHook(m);
                }
            }

            Logger.LogInfo("Step of the Brothers states: " + string.Join(", ", stepTypes.Select(t => t.Name))
                + ". Hooked: " + (hookedNames.Count > 0 ? string.Join(", ", hookedNames) : "nothing")
                + ". dashVector field: " + (dashAccess.Count > 0 ? "found" : "NOT found"));

            if (hookedNames.Count == 0)
                Logger.LogError("Found the state but no method to hook.");
        }

        // Runs the state's method with aimDirection pointed at the locked
        // direction, then rewrites dashVector to follow that direction.
        private static void StepHook(Action<EntityState> orig, EntityState self)
        {
            // A hooked method can be declared on a base class shared with non-Step states, so any
            // state not in stepTypes, and any call while the feature is disabled, runs unchanged.
            if (!modEnabled.Value || !stepTypes.Contains(self.GetType()))
            {
                orig(self);
                return;
            }

            // Null when the state has no outer machine or this instance lacks authority, so only
            // the controlling side redirects the dash.
            var bank = GetInputBank(self);
            if (bank == null) { orig(self); return; }

            // The first hooked call fixes the direction; the weak table releases the entry once
            // the state object is collected.
            if (!locked.TryGetValue(self, out var lockedDir))
            {
                lockedDir = new LockedDirection { value = ChooseDirection(self, bank) };
                locked.Add(self, lockedDir);
                if (verbose.Value)
                    log.LogInfo($"Step direction ({self.GetType().Name}): {lockedDir.value}, camera aim was {bank.aimDirection}");
            }

            // Code that reads aimDirection during this call sees the locked direction instead of
            // the camera's.
            RunWithAim(bank, lockedDir.value, orig, self);

            // Keep dashVector on the locked direction at its own speed.
            var previousDash = ForceDashVector(self, lockedDir.value);
            // Logs only the first rewrite per state instance, and only with verbose logging on.
            if (previousDash != null && verbose.Value && !lockedDir.fixLogged)
            {
                lockedDir.fixLogged = true;
                log.LogInfo($"Set dashVector: {previousDash.Value} -> {lockedDir.value * previousDash.Value.magnitude}");
            }
        }

        private static InputBankTest GetInputBank(EntityState state)
        {
            if (state?.outer == null) return null;
            // The authority check keeps non-owning copies of the state on vanilla behaviour.
            if (!Util.HasEffectiveAuthority(state.outer.gameObject)) return null;
            return state.outer.commonComponents.inputBank;
        }

        private static void RunWithAim(InputBankTest bank, Vector3 dir, Action<EntityState> orig, EntityState self)
        {
            // The finally restores the camera aim even if the original method throws, so later
            // code never sees the locked direction left behind.
            var saved = bank.aimDirection;
            bank.aimDirection = dir;
            try { orig(self); }
            finally { bank.aimDirection = saved; }
        }

        private static Vector3 ChooseDirection(EntityState state, InputBankTest bank)
        {
            // Movement input is flattened first: a moveVector of (0.6, 0.5, 0.8) becomes (0.6, 0,
            // 0.8), which is already length 1. Anything shorter than 0.01 counts as no input.
            var move = bank.moveVector;
            move.y = 0f;
            if (move.sqrMagnitude > 0.0001f)
                return move.normalized;

            // With no input, the character's flattened forward is used when that option is on and
            // the direction component exists; otherwise the unmodified camera aim is returned,
            // vertical part included.
            if (fallbackToFacing.Value)
            {
                var dir = state.outer.commonComponents.characterDirection;
                if (dir)
                {
                    var fwd = dir.forward;
                    fwd.y = 0f;
                    if (fwd.sqrMagnitude > 0.0001f)
                        return fwd.normalized;
                }
            }

            return bank.aimDirection;
        }
    }
}
