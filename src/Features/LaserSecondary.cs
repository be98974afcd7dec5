/*
 * Tracks every spawned body whose name starts with "FalseSon" and, on each physics tick, looks for
 * a laser state on any of its state machines except the spare one. When a laser state is found and
 * the secondary skill's definition uses that same machine, both the definition's activation
 * machine name and the skill's cached machine are switched to the spare 'Weapon2' machine, which
 * was added to the body prefab once the body catalog was ready. Both are switched back when the
 * laser ends. Each Tracked entry holds what that undo needs, plus the per-body aim and logging
 * timers. Laser state types are collected only after the game finishes loading, and ticking does
 * nothing until then.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace FalseTweaks.Features
{
    // While one of False Son's laser states runs, his secondary skill would
    // activate on the same state machine the laser occupies. For as long as the
    // laser runs, the secondary is pointed at a spare 'Weapon2' state machine
    // instead. It is pointed back when the laser ends, when the body loses
    // authority or is destroyed, and when the feature is disabled.
    //
    // Optionally, once the secondary has run during the laser, the body is kept
    // in the game's aim mode by refreshing its aim timer.
    internal class LaserSecondary : Feature
    {
        /// <summary>
        /// The spare machine's custom name. AddExtraStateMachine creates the machine under it,
        /// OnBodyStart finds it by it, and StartRedirect writes it into the skill definition, so
        /// all three depend on this one value.
        /// </summary>
        private const string ExtraMachine = "Weapon2";
        /// <summary>
        /// Each refresh asks for 0.5 s of aim and the next one comes 0.2 s later. For example, a
        /// refresh at 10.0 s asks for aim until 10.5 s and is renewed at 10.2 s.
        /// </summary>
        private const float AimRefreshInterval = 0.2f;
        private const float AimDuration = 0.5f;
        /// <summary>
        /// Matches both public and non-public instance members, since the reflected members below
        /// may be either.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<bool> keepAiming;
        private static ConfigEntry<bool> diagnostics;
        private static BepInEx.Logging.ManualLogSource log;
        /// <summary>
        /// Open-instance delegate: its first argument is the body the method runs on. It stays null
        /// when the method isn't found.
        /// </summary>
        private static Action<CharacterBody, float> setAimTimer;
        /// <summary>
        /// At most one of these two is set. When neither is, SetCachedMachine does nothing.
        /// </summary>
        private static FieldInfo cachedMachineField;
        private static MethodInfo cachedMachineSetter;
        private static PropertyInfo shouldAimProperty;

        /// <summary>
        /// One entry per started body. Entries leave on destroy, or when FixedUpdate finds the body
        /// gone.
        /// </summary>
        private readonly List<Tracked> tracked = new List<Tracked>();
        /// <summary>
        /// Stays null until FindLaserTypes runs on load, and FixedUpdate treats null as not ready.
        /// </summary>
        private HashSet<Type> laserTypes;
        /// <summary>
        /// One-shot flags, so each repeated problem is logged only once.
        /// </summary>
        private bool warnedNoExtraMachine;
        private bool warnedNoAimTimer;
        private bool warnedError;

        /// <summary>
        /// Per-body state. redirected, redirectedDef and originalMachine are set together by
        /// StartRedirect and are exactly what StopRedirect needs to undo it.
        /// </summary>
        private class Tracked
        {
            public CharacterBody body;
            /// <summary>
            /// Captured once when the body starts, so machines added to the body later are never
            /// searched.
            /// </summary>
            public EntityStateMachine[] machines;
            public EntityStateMachine extra;
            public GenericSkill secondary;
            public bool redirected;
            public SkillDef redirectedDef;
            public string originalMachine;
            public bool holdAim;
            /// <summary>
            /// Compared with Time.fixedTime. It starts at zero, so the first refresh happens at
            /// once.
            /// </summary>
            public float nextAimRefresh;
            /// <summary>
            /// Compared with Time.time rather than fixed time.
            /// </summary>
            public float nextDiagnostic;
        }

        protected override void Setup()
        {
            log = Logger;
            modEnabled = Config.Bind("General", "Enabled", true, "Allow the secondary skill to be used during Laser of the Father.");
            keepAiming = Config.Bind("General", "KeepFacingAimWhileSecondary", true, "While the secondary runs during the laser, keep False Son in the game's aim mode so his body keeps facing where the camera points.");
            diagnostics = Config.Bind("Debug", "Diagnostics", false, "Every half second while the secondary runs during the laser, log how far the body and model are turned from the aim direction.");

            // The prefab change waits for the body catalog and laser discovery waits for game
            // load. The two body hooks then keep the tracked list in step with spawned bodies.
            ResolveReflection();
            BodyCatalog.availability.CallWhenAvailable(AddExtraStateMachine);
            RoR2Application.onLoad += FindLaserTypes;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            CharacterBody.onBodyDestroyGlobal += OnBodyDestroy;
        }

        private void OnDestroy()
        {
            RoR2Application.onLoad -= FindLaserTypes;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            CharacterBody.onBodyDestroyGlobal -= OnBodyDestroy;
            // Every active redirect is undone before the list is cleared, so no skill definition
            // is left naming Weapon2 after this feature is gone.
            foreach (var t in tracked)
                StopRedirect(t);
            tracked.Clear();
        }

        // Everything optional: a missing piece disables only the part it powers.
        private static void ResolveReflection()
        {
            // Looked up by name, taking a single float. If it is absent, KeepAiming warns once and
            // does nothing.
            var setter = typeof(CharacterBody).GetMethod("SetAimTimer", Any, null, new[] { typeof(float) }, null);
            if (setter != null)
                setAimTimer = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), setter);

            // GenericSkill.stateMachine may be a field or a property, so fall
            // back to the property's setter when there is no such field.
            var skillType = typeof(GenericSkill);
            var field = skillType.GetField("stateMachine", Any);
            // The field is used only when it is typed EntityStateMachine. Otherwise the property's
            // setter is tried, including a non-public one.
            if (field != null && field.FieldType == typeof(EntityStateMachine))
                cachedMachineField = field;
            else
                cachedMachineSetter = skillType.GetProperty("stateMachine", Any)?.GetSetMethod(true);

            // Read only for the diagnostic line, which prints "unknown" when this is null.
            shouldAimProperty = typeof(CharacterBody).GetProperty("shouldAim", Any);
        }

        private void FindLaserTypes()
        {
            // Any entity state in that namespace whose type name contains "Laser", in any case,
            // counts. TryFindLaser compares exact runtime types, so a subclass is included only if
            // it matches here itself.
            laserTypes = new HashSet<Type>(
                typeof(EntityState).Assembly.GetTypes().Where(t =>
                    t.Namespace == "EntityStates.FalseSon"
                    && typeof(EntityState).IsAssignableFrom(t)
                    && t.Name.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0));
            Logger.LogInfo("Ready. Laser states: " + string.Join(", ", laserTypes.Select(t => t.Name)));
        }

        private void OnBodyStart(CharacterBody body)
        {
            // Ignores repeated start events for a body that is already tracked.
            if (!IsFalseSon(body) || tracked.Any(t => t.body == body))
                return;
            var machines = body.GetComponents<EntityStateMachine>();
            EntityStateMachine extra = null;
            // extra stays null when the body has no Weapon2 machine. StartRedirect then warns once
            // and declines.
            foreach (var m in machines)
                if (m.customName == ExtraMachine) { extra = m; break; }
            tracked.Add(new Tracked
            {
                body = body,
                machines = machines,
                extra = extra,
                secondary = body.skillLocator ? body.skillLocator.secondary : null
            });
        }

        private void OnBodyDestroy(CharacterBody body)
        {
            // Walks backwards so RemoveAt doesn't skip entries. Every entry for the body has its
            // redirect undone before removal.
            for (int i = tracked.Count - 1; i >= 0; i--)
            {
                if (tracked[i].body != body)
                    continue;
                StopRedirect(tracked[i]);
                tracked.RemoveAt(i);
            }
        }

        // Bodies whose name starts with "FalseSon" count, except any whose
        // name contains "Boss".
        private static bool IsFalseSon(CharacterBody body)
        {
            // A null or destroyed body gives an empty name, which fails the prefix test.
            var name = body ? body.gameObject.name : "";
            return name.StartsWith("FalseSon", StringComparison.OrdinalIgnoreCase)
                && name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // Adds the spare state machine to the body prefab, and registers it
        // with the body's NetworkStateMachine so it is networked too.
        private void AddExtraStateMachine()
        {
            // The same name rule as IsFalseSon, applied to prefab names. The first match is used.
            var prefab = BodyCatalog.allBodyPrefabs.FirstOrDefault(p =>
                p.name.StartsWith("FalseSon", StringComparison.OrdinalIgnoreCase)
                && p.name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) < 0);
            if (!prefab)
            {
                Logger.LogError("Couldn't find the False Son body prefab.");
                return;
            }

            // Returns early if the machine already exists, so a repeated catalog callback doesn't
            // add a second one.
            if (EntityStateMachine.FindByCustomName(prefab, ExtraMachine))
                return;

            var machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = ExtraMachine;
            // Starts and rests in Idle, which SecondaryRunning treats as nothing running.
            machine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            machine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));

            try
            {
                var networkMachine = prefab.GetComponent<NetworkStateMachine>();
                var field = typeof(NetworkStateMachine).GetField("stateMachines", Any);
                if (networkMachine && field != null)
                {
                    // Replaces the array with a copy that has the new machine appended. A null
                    // array counts as empty.
                    var machines = field.GetValue(networkMachine) as EntityStateMachine[] ?? new EntityStateMachine[0];
                    field.SetValue(networkMachine, machines.Concat(new[] { machine }).ToArray());
                }
                else
                {
                    Logger.LogWarning("Couldn't register the extra state machine for networking.");
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e);
            }

            // Logged even when network registration failed or threw.
            Logger.LogInfo("Added '" + ExtraMachine + "' state machine to " + prefab.name + ".");
        }

        private void FixedUpdate()
        {
            if (laserTypes == null)
                return;
            for (int i = tracked.Count - 1; i >= 0; i--)
            {
                var t = tracked[i];
                if (!t.body)
                {
                    tracked.RemoveAt(i);
                    continue;
                }
                // Each body is ticked in its own try, so one failing body doesn't stop the others.
                try
                {
                    Tick(t);
                }
                catch (Exception e)
                {
                    // Because if this throws inside FixedUpdate, Unity would
                    // log it every tick.
                    if (!warnedError)
                    {
                        warnedError = true;
                        Logger.LogError(e);
                    }
                }
            }
        }

        private void Tick(Tracked t)
        {
            // Only the instance with authority over the body changes its skill. Anywhere else, an
            // active redirect is undone and the tick ends.
            if (!Util.HasEffectiveAuthority(t.body.gameObject))
            {
                if (t.redirected)
                    StopRedirect(t);
                return;
            }

            EntityStateMachine laserMachine = null;
            // True only while the feature is enabled and a laser state runs. Turning Enabled off
            // mid-laser undoes the redirect on the next tick.
            bool wanted = modEnabled.Value && TryFindLaser(t, out laserMachine);

            // Acts only when wanted and redirected differ. If StartRedirect declines, redirected
            // stays false and it is tried again on the next tick.
            if (wanted && !t.redirected)
                StartRedirect(t, laserMachine);
            else if (!wanted && t.redirected)
                StopRedirect(t);

            if (wanted && keepAiming.Value)
            {
                // Once the redirected secondary has run during this laser
                // state, keep aiming even if the machine returns to Idle; the
                // flag is cleared once the laser is over.
                bool secondaryRunning = SecondaryRunning(t);
                if (secondaryRunning)
                    t.holdAim = true;
                if (t.holdAim)
                {
                    KeepAiming(t);
                    if (diagnostics.Value && secondaryRunning)
                        LogDiagnostics(t);
                }
            }
            else
            {
                // Clears held aim when the laser ends or keepAiming is off, so the next laser
                // starts without it until the secondary runs again.
                t.holdAim = false;
            }
        }

        // Finds a machine other than the spare one that is running one of the
        // laser states.
        private bool TryFindLaser(Tracked t, out EntityStateMachine machine)
        {
            // The first matching machine wins. Missing components and the spare machine itself are
            // skipped.
            foreach (var m in t.machines)
            {
                if (!m || m == t.extra)
                    continue;
                var state = m.state;
                if (state != null && laserTypes.Contains(state.GetType()))
                {
                    machine = m;
                    return true;
                }
            }
            machine = null;
            return false;
        }

        // The secondary runs when the spare machine holds any state but Idle.
        private static bool SecondaryRunning(Tracked t)
        {
            var machine = t.extra;
            // False when there is no spare machine or it has no state yet.
            return machine && machine.state != null && !(machine.state is EntityStates.Idle);
        }

        private void StartRedirect(Tracked t, EntityStateMachine laserMachine)
        {
            var skill = t.secondary;
            var def = skill ? skill.skillDef : null;
            // Without a skill definition nothing is changed, and the next tick tries again.
            if (!def)
                return;
            // Only redirect when the secondary shares its machine with the laser.
            if (def.activationStateMachineName != laserMachine.customName)
                return;
            if (!t.extra)
            {
                if (!warnedNoExtraMachine)
                {
                    warnedNoExtraMachine = true;
                    Logger.LogWarning("Body has no '" + ExtraMachine + "' state machine; can't redirect the secondary.");
                }
                return;
            }

            // The former name is saved before the definition is overwritten, so StopRedirect can
            // restore it. Both the definition's name and the skill's cached machine change, and
            // StopRedirect resets both.
            t.redirected = true;
            t.redirectedDef = def;
            t.originalMachine = def.activationStateMachineName;
            def.activationStateMachineName = ExtraMachine;
            SetCachedMachine(skill, t.extra);
        }

        private void StopRedirect(Tracked t)
        {
            // A second call does nothing because the flag is already cleared.
            if (!t.redirected)
                return;
            t.redirected = false;
            // The definition is restored even if the body is gone. The cached machine is reset
            // only while the skill and body both exist, found again by the saved name.
            if (t.redirectedDef)
                t.redirectedDef.activationStateMachineName = t.originalMachine;
            if (t.secondary && t.body)
            {
                var machine = EntityStateMachine.FindByCustomName(t.body.gameObject, t.originalMachine);
                if (machine)
                    SetCachedMachine(t.secondary, machine);
            }
        }

        private static void SetCachedMachine(GenericSkill skill, EntityStateMachine machine)
        {
            // Prefers the field, matching the choice made in ResolveReflection.
            if (cachedMachineField != null)
                cachedMachineField.SetValue(skill, machine);
            else
                cachedMachineSetter?.Invoke(skill, new object[] { machine });
        }

        private void KeepAiming(Tracked t)
        {
            if (setAimTimer == null)
            {
                if (!warnedNoAimTimer)
                {
                    warnedNoAimTimer = true;
                    Logger.LogWarning("CharacterBody.SetAimTimer not found; can't keep the body in aim mode.");
                }
                return;
            }
            // Throttled on fixed time. Between refreshes, the timer set by the last call keeps aim
            // on.
            if (Time.fixedTime < t.nextAimRefresh)
                return;
            t.nextAimRefresh = Time.fixedTime + AimRefreshInterval;
            setAimTimer(t.body, AimDuration);
        }

        private void LogDiagnostics(Tracked t)
        {
            if (Time.time < t.nextDiagnostic)
                return;
            // Logs at most once every half second.
            t.nextDiagnostic = Time.time + 0.5f;

            var body = t.body;
            var inputBank = body.inputBank;
            if (!inputBank)
                return;
            var aim = inputBank.aimDirection;
            // Only horizontal headings are compared: y is zeroed on the aim, body and model
            // directions. A near-vertical aim, with squared length under 0.0001, has no heading
            // and is skipped.
            aim.y = 0f;
            if (aim.sqrMagnitude < 0.0001f)
                return;

            var facing = body.transform.forward;
            facing.y = 0f;

            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var modelFacing = model ? model.forward : Vector3.zero;
            modelFacing.y = 0f;

            object shouldAim = shouldAimProperty?.GetValue(body);
            // Prints "n/a" when there is no model or its forward points straight up or down.
            string modelAngle = modelFacing.sqrMagnitude > 0.0001f
                ? $"{Vector3.Angle(modelFacing, aim):0}°" : "n/a";
            log.LogInfo($"Secondary during laser: body {Vector3.Angle(facing, aim):0}° from aim, " +
                        $"model {modelAngle} from aim, shouldAim={shouldAim ?? "unknown"}");
        }
    }
}
