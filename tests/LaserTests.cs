/*
 * Checks the wider, falloff-free, higher-proc laser and the plug-in's teardown. The constructor
 * hooks BulletAttack.Fire, both SpawnEffect overloads, TakeDamage and OnHitEnemy before any Load;
 * the hooks log into three static lists, cleared per test. A test places targets, fires the laser
 * for some fixed steps, then compares bullet fields, effect scales, health, the laser description
 * in both languages and tooltip texts with the game's values or the edited ones.
 */
using System;
using System.Collections.Generic;
using EntityStates.FalseSon;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace FalseTweaks.Tests
{
    public class LaserTests : Host
    {
        /// <summary>
        /// Static because the hook methods are static; the constructor clears them since xUnit
        /// builds a new instance for each test.
        /// </summary>
        private static readonly List<BulletAttack> bullets = new List<BulletAttack>();
        private static readonly List<(string how, float scale)> effects = new List<(string, float)>();
        private static readonly List<(string where, float procCoefficient)> hits = new List<(string, float)>();
        private const string LaserToken = "FALSESON_LASER_DESCRIPTION";

        public LaserTests()
        {
            bullets.Clear();
            effects.Clear();
            hits.Clear();
            Watch(typeof(BulletAttack).GetMethod("Fire"), nameof(WatchFire));
            Watch(typeof(EffectManager).GetMethod("SpawnEffect", new[] { typeof(GameObject), typeof(EffectData), typeof(bool) }), nameof(WatchPrefabEffect));
            Watch(typeof(EffectManager).GetMethod("SpawnEffect", new[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) }), nameof(WatchIndexEffect));
            Watch(typeof(HealthComponent).GetMethod("TakeDamage"), nameof(WatchTakeDamage));
            Watch(typeof(GlobalEventManager).GetMethod("OnHitEnemy"), nameof(WatchOnHitEnemy));
        }

        private static void WatchFire(Action<BulletAttack> orig, BulletAttack self)
        {
            bullets.Add(self);
            orig(self);
        }

        private static void WatchPrefabEffect(Action<GameObject, EffectData, bool> orig, GameObject prefab, EffectData data, bool transmit)
        {
            effects.Add(("prefab", data.scale));
            orig(prefab, data, transmit);
        }

        private static void WatchIndexEffect(Action<EffectIndex, EffectData, bool> orig, EffectIndex index, EffectData data, bool transmit)
        {
            effects.Add(("index", data.scale));
            orig(index, data, transmit);
        }

        private static void WatchTakeDamage(Action<HealthComponent, DamageInfo> orig, HealthComponent self, DamageInfo damageInfo)
        {
            hits.Add(("TakeDamage", damageInfo.procCoefficient));
            orig(self, damageInfo);
        }

        private static void WatchOnHitEnemy(Action<GlobalEventManager, DamageInfo, GameObject> orig, GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
        {
            hits.Add(("OnHitEnemy", damageInfo.procCoefficient));
            orig(self, damageInfo, victim);
        }

        private static HealthComponent Target(float beside, float ahead)
        {
            var target = new GameObject("Target").AddComponent<HealthComponent>();
            target.transform.position = new Vector3(beside, 0f, ahead);
            return target;
        }

        /// <summary>A spawned False Son fires the laser for a few fixed steps.</summary>
        private static CharacterBody FireLaser(int steps = 3)
        {
            var body = Spawn();
            Machine(body, "Weapon").SetNextState(new LaserFather());
            Steps(steps);
            return body;
        }

        /// <summary>
        /// Returns the bodyText getter's result for an override text, which is where the tests
        /// expect the plug-in's edit.
        /// </summary>
        private static string Tooltip(string text)
        {
            var tooltip = new GameObject("Tooltip").AddComponent<TooltipProvider>();
            tooltip.overrideBodyText = text;
            return tooltip.bodyText;
        }

        [Fact]
        public void WiderLaserWidensTheBeamAndScalesItsEffectsOnce()
        {
            Load();
            var beside = Target(1.4f, 10f);
            FireLaser();

            // Every laser bullet should be widened to 1.5 with smartCollision, against 1 and false
            // for plain bullets.
            Assert.All(bullets, b => Assert.Equal(1.5f, b.radius));
            Assert.All(bullets, b => Assert.True(b.smartCollision));
            // 70 = 100 - 3 x 10: each of the three steps hits a target 1.4 aside, inside 1.5 but
            // outside 1.
            Assert.Equal(100f - 3 * 10f, beside.health);
            // 3 is the unscaled 2 times the radius ratio 1.5, applied once though both overloads
            // are hooked.
            Assert.Equal(new[] { ("prefab", 3f), ("index", 3f) }, effects.GetRange(0, 2));

            // With the filter 'muzzle' the next step's effects stay at 2, so their names do not
            // pass it.
            Set("WiderLaser", "EffectNameFilter", "muzzle");
            effects.Clear();
            Steps(1);
            Assert.Equal(new[] { ("prefab", 2f), ("index", 2f) }, effects);
        }

        [Fact]
        public void LaserNoFalloffGivesAFarTargetFullDamage()
        {
            Load();
            // 60 ahead; with falloff off the far target still loses the full 3 x 10.
            var far = Target(0f, 60f);
            FireLaser();

            Assert.All(bullets, b => Assert.Equal(BulletAttack.FalloffModel.None, b.falloffModel));
            Assert.Equal(100f - 3 * 10f, far.health);
        }

        [Fact]
        public void LaserProcSetsTheCoefficientOnBulletsHitsAndTexts()
        {
            Load();
            Target(0f, 10f);
            FireLaser();

            Assert.All(bullets, b => Assert.Equal(1f, b.procCoefficient));
            // Three hits, each logged by TakeDamage and by OnHitEnemy, make 6.
            Assert.Equal(6, hits.Count);
            Assert.All(hits, h => Assert.Equal(1f, h.procCoefficient));
            // The description's 0.45 ending is rewritten to 1.0 in English and German alike.
            Assert.EndsWith("Proc coefficient: 1.0.", Language.GetString(LaserToken));
            Assert.EndsWith("Proc-Koeffizient: 1.0.", Language.GetString(LaserToken, "de"));
            // The percent scales with the coefficient (45 at 0.45, 100 at 1.0, 90 at 0.9, 50 at
            // 0.5); the counts fit 100 over a tenth of it, rounded up: 10, 11.1 to 12, 20.
            const string tooltip = "Proc coefficient 0.45\nTri-Tip Dagger: 45% (23 to cap)";
            Assert.Equal("Proc coefficient 1.0\nTri-Tip Dagger: 100% (10 to cap)", Tooltip(tooltip));

            Set("LaserProc", "ProcCoefficient", 0.9f);
            Assert.Equal("Proc coefficient 0.9\nTri-Tip Dagger: 90% (12 to cap)", Tooltip(tooltip));

            UnityEngine.Object.Destroy(plugin.gameObject);
            Load("[LaserProc]\nProcCoefficient = 0.5\n");
            Assert.Equal("Proc coefficient 0.5\nTri-Tip Dagger: 50% (20 to cap)", Tooltip(tooltip));
        }

        [Fact]
        public void DisabledLaserFeaturesLeaveBulletsEffectsAndTextsAlone()
        {
            Load("[WiderLaser]\nEnabled = false\n[LaserNoFalloff]\nEnabled = false\n[LaserProc]\nEnabled = false\n");
            Target(0f, 10f);
            FireLaser(1);

            AssertGameValues();
            Assert.EndsWith("Proc coefficient: 0.45.", Language.GetString(LaserToken));
        }

        [Fact]
        public void BulletsEffectsAndDamageOutsideTheLaserStayAsTheyWere()
        {
            Load();
            var body = Spawn();
            var target = Target(0f, 10f);
            // A bullet fired outside the laser state, even with a False Son as owner, must keep
            // every game value.
            new BulletAttack { owner = body.gameObject, aimVector = new Vector3(0f, 0f, 1f), radius = 1f, maxDistance = 200f, damage = 10f,
                procCoefficient = 0.45f, falloffModel = BulletAttack.FalloffModel.DefaultBullet }.Fire();
            var data = new EffectData { scale = 2f };
            EffectManager.SpawnEffect(EffectCatalog.GetEffectDef(0).prefab, data, true);
            EffectManager.SpawnEffect(0, data, true);

            AssertGameValues();
            Assert.Equal(90f, target.health);
        }

        /// <summary>
        /// The game's own values: radius 1, no smart collision, DefaultBullet falloff, proc 0.45,
        /// effect scale 2; NotEmpty keeps the bullet check from passing on an empty list.
        /// </summary>
        private static void AssertGameValues()
        {
            Assert.NotEmpty(bullets);
            Assert.All(bullets, b => Assert.Equal((1f, false, BulletAttack.FalloffModel.DefaultBullet, 0.45f),
                (b.radius, b.smartCollision, b.falloffModel, b.procCoefficient)));
            Assert.All(hits, h => Assert.Equal(0.45f, h.procCoefficient));
            Assert.All(effects, e => Assert.Equal(2f, e.scale));
        }

        [Fact]
        public void DestroyingThePluginUndoesEveryChangeAndNoFeatureAnswersAnyMore()
        {
            Load();
            var body = FireLaser(1);
            var secondary = body.skillLocator.secondary;
            // Two skill defs whose cancelSprintingOnActivation is set to true by hand once the
            // plug-in is gone, then checked unchanged after a second game load.
            var agile = new[] { secondary.skillFamily.variants[0].skillDef, body.skillLocator.special.skillFamily.variants[1].skillDef };
            Assert.Equal((120f, "Weapon2"), (body.armor, secondary.skillDef.activationStateMachineName));

            UnityEngine.Object.Destroy(plugin.gameObject);
            foreach (var def in agile)
                def.cancelSprintingOnActivation = true;
            // The redirect is expected undone at once on destruction, with no fixed step in
            // between.
            Assert.Equal("Weapon", secondary.skillDef.activationStateMachineName);
            Assert.Same(Machine(body, "Weapon"), secondary.stateMachine);
            body.RecalculateStats();
            Assert.Equal(20f, body.armor);

            // Only log text after this point is searched for lines from the plug-in's namespace.
            var logged = Log.Length;
            // A second game load and a new Run raise onLoad and onRunStartGlobal, which no handler
            // of the gone plug-in may answer.
            RoR2Application.Load();
            new GameObject("Run").AddComponent<Run>();
            var target = Target(1.4f, 60f);
            bullets.Clear();
            effects.Clear();
            hits.Clear();
            body = FireLaser(1);
            Assert.Equal((20f, "Weapon"), (body.armor, body.skillLocator.secondary.skillDef.activationStateMachineName));
            Assert.All(agile, def => Assert.True(def.cancelSprintingOnActivation));
            Assert.Equal(18f, body.skillLocator.special.skillDef.baseRechargeInterval);
            Assert.EndsWith("Proc coefficient: 0.45.", Language.GetString(LaserToken));
            AssertGameValues();
            // Target 1.4 aside is outside the plain radius 1, so it keeps 100 health.
            Assert.Equal(100f, target.health);

            // Sideways input during the Step state on the Body machine: x stays 0 while z grows.
            body.inputBank.moveVector = new Vector3(1f, 0f, 0f);
            Machine(body, "Body").SetNextState(new Step());
            Steps(1);
            Assert.Equal(0f, body.transform.position.x);
            Assert.True(body.transform.position.z > 0f);
            Assert.DoesNotContain("FalseTweaks.", Log.Substring(logged));
        }

        [Fact]
        public void AnEmptyEffectFilterScalesNoEffect()
        {
            Load("[WiderLaser]\nEffectNameFilter = \n");
            FireLaser(1);

            Assert.Equal(new[] { ("prefab", 2f), ("index", 2f) }, effects);
        }

        [Fact]
        public void ItemChanceLinesAreCappedKeepTheirDecimalsAndRecountToCap()
        {
            Load();

            // Scaled by 1.0/0.45 and capped at 100: A 45 to 100, B 1.55 to 3.44 keeping decimals,
            // E 60 to 100; C, already over 100, and D stay as they are, and B's count goes from 65
            // to 30.
            Assert.Equal("Proc coefficient 1.0\nA: 100% (10 to cap)\nB: 3.44% (30 to cap)\nC: 120% (1 to cap)\nD: 100%\nE: 100%",
                Tooltip("Proc coefficient 0.45\nA: 45% (23 to cap)\nB: 1.55% (65 to cap)\nC: 120% (1 to cap)\nD: 100%\nE: 60%"));
        }

        [Fact]
        public void TextMustAlsoContainDecidesWhichTextsAreEdited()
        {
            Load();
            // By default only a text with 'proc' is edited; an empty filter edits all, and one
            // found nowhere stops tooltip edits while the laser description still ends in 1.0.
            Assert.Equal("Deals 1.0 proc", Tooltip("Deals 0.45 proc"));
            Assert.Equal("Costs 0.45 gold", Tooltip("Costs 0.45 gold"));

            Set("LaserProc", "TextMustAlsoContain", "");
            Assert.Equal("Costs 1.0 gold", Tooltip("Costs 0.45 gold"));

            Set("LaserProc", "TextMustAlsoContain", "nowhere");
            Assert.EndsWith("Proc coefficient: 1.0.", Language.GetString(LaserToken));
            Assert.Equal("Weighs 0.45 kg", Tooltip("Weighs 0.45 kg"));
        }
    }
}
