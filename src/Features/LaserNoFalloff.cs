/*
 * Removes distance damage falloff from bullets fired by False Son laser states. After game load it
 * detours OnEnter, FixedUpdate and OnExit on every EntityState subtype in EntityStates.FalseSon
 * whose name contains Laser, and also the parameterless BulletAttack.Fire. The state detours raise
 * the shared static laserDepth for as long as the original method runs. The Fire detour reads
 * laserDepth and, when it is above zero, sets the bullet's falloff model to None before calling
 * the original Fire. The hooks are kept in a list so OnDestroy can dispose them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using EntityStates;
using RoR2;

namespace FalseTweaks.Features
{
    // Removes Laser of the Father's distance damage falloff: sets the bullet
    // attack's falloffModel to None while a False Son Laser state is running.
    internal class LaserNoFalloff : Feature
    {
        /// <summary>
        /// DeclaredOnly limits the lookup to methods the state type declares itself. Without it,
        /// GetMethod would return an inherited base method, and detouring that would raise
        /// laserDepth for states that are not lasers.
        /// </summary>
        private const BindingFlags Declared =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        private static readonly string[] HookedMethods = { "OnEnter", "FixedUpdate", "OnExit" };

        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<bool> verbose;
        private static ManualLogSource log;

        // Nesting depth of hooked states, so the fire code can tell whether a
        // BulletAttack came from the laser or from some other skill.
        private static int laserDepth;
        /// <summary>
        /// Owned by this instance and disposed in OnDestroy.
        /// </summary>
        private readonly List<Hook> hooks = new List<Hook>();

        protected override void Setup()
        {
            log = Logger;
            modEnabled = Config.Bind("General", "Enabled", true, "Remove distance damage falloff from Laser of the Father.");
            verbose = Config.Bind("Debug", "VerboseLogging", false, "Log hooked states and every bullet attack the laser fires.");
            RoR2Application.onLoad += InstallHooks;
        }

        private void OnDestroy()
        {
            RoR2Application.onLoad -= InstallHooks;
            foreach (Hook hook in hooks)
            {
                hook.Dispose();
            }
            hooks.Clear();
        }

        private void InstallHooks()
        {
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

            // One static handler fits every hooked method because each is a parameterless void
            // instance method on an EntityState subtype.
            MethodInfo stateHook = typeof(LaserNoFalloff).GetMethod(
                "StateHook", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (Type state in states)
            {
                foreach (string method in HookedMethods)
                {
                    MethodInfo target = state.GetMethod(method, Declared);
                    if (target == null)
                    {
                        continue;
                    }
                    hooks.Add(new Hook(target, stateHook));
                    if (verbose.Value)
                    {
                        Logger.LogInfo("Hooked " + state.Name + "." + method);
                    }
                }
            }

            // Type.EmptyTypes picks the overload of Fire that takes no parameters.
            MethodInfo fire = typeof(BulletAttack).GetMethod("Fire",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, Type.EmptyTypes, null);
            if (fire == null)
            {
                Logger.LogError("Could not find BulletAttack.Fire().");
                return;
            }
            hooks.Add(new Hook(fire, typeof(LaserNoFalloff).GetMethod(
                "BulletFireHook", BindingFlags.NonPublic | BindingFlags.Static)));
            Logger.LogInfo("Ready. Watching: " + string.Join(", ", states.Select(t => t.Name)));
        }

        private static void StateHook(Action<EntityState> orig, EntityState self)
        {
            // A counter instead of a bool lets nested hooked calls finish without clearing the
            // state early. The finally block restores the count even if orig throws.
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

        // Runs for every bullet the game fires; only strips falloff while a laser
        // state is running.
        private static void BulletFireHook(Action<BulletAttack> orig, BulletAttack self)
        {
            // The config value is read on every bullet, so the Enabled switch takes effect without
            // reinstalling the hooks.
            if (modEnabled.Value && laserDepth > 0)
            {
                if (verbose.Value)
                {
                    log.LogInfo("Laser bullet attack: falloff " + self.falloffModel + " -> None");
                }
                // Set before orig runs so this Fire call already uses no falloff.
                self.falloffModel = BulletAttack.FalloffModel.None;
            }
            orig(self);
        }
    }
}
