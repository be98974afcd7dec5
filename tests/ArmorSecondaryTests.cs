/*
 * Drives the laser armor bonus and the laser-time move of the secondary through Host: load, spawn
 * from prefabs, set states on named machines, run fixed steps, then read armor, the def's
 * activationStateMachineName and the slot's stateMachine. Armor should read 20, or 120 while the
 * laser runs on FalseSonBody; the secondary should sit on Weapon2 during the laser and return to
 * Weapon however the laser ends.
 */
using System.Linq;
using System.Reflection;
using EntityStates;
using EntityStates.FalseSon;
using RoR2;
using UnityEngine;
using Xunit;

namespace FalseTweaks.Tests
{
    public class ArmorSecondaryTests : Host
    {
        [Fact]
        public void LaserArmorAddsTheBonusWhileTheLaserRunsOnlyOnFalseSon()
        {
            Load();
            var body = Spawn();
            var boss = Spawn("FalseSonBossBody");
            // Base armor; 120 later is this 20 plus a 100 bonus.
            Assert.Equal(20f, body.armor);

            Machine(body, "Weapon").SetNextState(new LaserFather());
            Machine(boss, "Weapon").SetNextState(new LaserFather());
            Steps(1);
            Assert.Equal(120f, body.armor);
            // The bonus must survive a full recalculation, not be a one-off write.
            body.RecalculateStats();
            Assert.Equal(120f, body.armor);
            // Same state on the boss body, yet its armor stays 20: only FalseSonBody gets the
            // bonus.
            Assert.Equal(20f, boss.armor);

            // 105 more steps (2.1 s at 0.02 s each) run past the laser's end.
            Steps(105);
            Assert.IsType<Idle>(Machine(body, "Weapon").state);
            Assert.Equal(20f, body.armor);

            Machine(body, "Weapon").SetNextState(new LaserBurst());
            Steps(1);
            Assert.Equal(20f, body.armor);
        }

        [Fact]
        public void LaserArmorCountsLaserBurstWhenIncludedAndStopsWhenDisabled()
        {
            Load("[LaserArmor]\nIncludeLaserBurst = true\n");
            var body = Spawn();
            Machine(body, "Weapon").SetNextState(new LaserBurst());
            Steps(1);
            Assert.Equal(120f, body.armor);

            // Disabling at run time must drop the bonus by the next step while LaserBurst still
            // runs.
            Set("LaserArmor", "Enabled", false);
            Steps(1);
            Assert.Equal(20f, body.armor);
        }

        [Fact]
        public void LaserSecondaryRunsTheSecondaryOnWeapon2DuringTheLaserAndKeepsAiming()
        {
            Load();
            var prefab = Prefab("FalseSonBody");
            // Reads the prefab's private field: its networked machines must be Body, Weapon,
            // Weapon2 in order.
            var registered = (EntityStateMachine[])typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(prefab.GetComponent<NetworkStateMachine>());
            Assert.Equal(new[] { "Body", "Weapon", "Weapon2" }, registered.Select(m => m.customName));
            var body = Spawn();
            var secondary = body.skillLocator.secondary;
            var weapon2 = Machine(body, "Weapon2");
            Assert.IsType<Idle>(weapon2.state);
            Assert.Same(Machine(body, "Weapon"), secondary.stateMachine);

            Machine(body, "Weapon").SetNextState(new LaserFather());
            Steps(1);
            // During the laser both the def's name and the slot's machine point at Weapon2, so the
            // secondary runs beside the laser on Weapon.
            Assert.Equal("Weapon2", secondary.skillDef.activationStateMachineName);
            Assert.Same(weapon2, secondary.stateMachine);

            secondary.stateMachine.SetNextState(new LunarStakes());
            // Aiming must hold through 20 steps of the throw.
            for (int i = 0; i < 20; i++)
            {
                Steps(1);
                Assert.True(body.shouldAim);
            }
            Assert.IsType<LaserFather>(Machine(body, "Weapon").state);

            // 1 + 20 + 100 = 121 steps since the laser began, past the 106 that reach Idle in the
            // first test.
            Steps(100);
            Assert.Equal("Weapon", secondary.skillDef.activationStateMachineName);
            Assert.Same(Machine(body, "Weapon"), secondary.stateMachine);
            Steps(30);
            Assert.False(body.shouldAim);
        }

        /// <summary>
        /// The def sits in a local so it is readable after the body is destroyed.
        /// </summary>
        [Theory]
        [InlineData("destroyed")]
        [InlineData("disabled")]
        [InlineData("authority lost")]
        public void TheRedirectIsUndoneWhenItEnds(string end)
        {
            Load();
            var body = Spawn();
            var secondary = body.skillLocator.secondary;
            var def = secondary.skillDef;
            Machine(body, "Weapon").SetNextState(new LaserFather());
            Steps(1);
            Assert.Equal("Weapon2", def.activationStateMachineName);

            if (end == "destroyed")
                Object.Destroy(body.gameObject);
            else if (end == "disabled")
                Set("LaserSecondary", "Enabled", false);
            else
                body.hasEffectiveAuthority = false;
            Steps(1);

            Assert.Equal("Weapon", def.activationStateMachineName);
            Assert.Equal("Weapon", secondary.stateMachine.customName);
        }

        [Fact]
        public void ABodyWithoutAuthorityKeepsItsSecondaryOnWeapon()
        {
            Load();
            var body = Spawn(authority: false);
            Machine(body, "Weapon").SetNextState(new LaserFather());
            Steps(2);

            Assert.Equal("Weapon", body.skillLocator.secondary.skillDef.activationStateMachineName);
            Assert.Same(Machine(body, "Weapon"), body.skillLocator.secondary.stateMachine);
        }
    }
}
