/*
 * Checks the DirectionalStep feature by running one fixed step of a Step dash from the origin. The
 * test compares the distance the body moved with the flattened move input, the facing, or the
 * camera aim. Aim stays on Camera, so a dash along Camera shows the game's own dash.
 */
using EntityStates.FalseSon;
using RoR2;
using UnityEngine;
using Xunit;

namespace FalseTweaks.Tests
{
    public class StepTests : Host
    {
        private static readonly Vector3 Camera = new Vector3(0f, 0.6f, 0.8f);

        /// <summary>One fixed step of a Step dash from the origin; returns how far the body went.</summary>
        private static Vector3 Dash(CharacterBody body, Vector3 keys)
        {
            body.inputBank.aimDirection = Camera;
            body.inputBank.moveVector = keys;
            // Facing (-1, 0.5, 0) flattens to (-1, 0, 0), which is the fallback result expected
            // with no move input.
            body.GetComponent<CharacterDirection>().forward = new Vector3(-1f, 0.5f, 0f);
            Machine(body, "Body").SetNextState(new Step());
            // The dash must leave aimDirection unchanged both on entering the state and after the
            // step.
            Assert.Equal(Camera, body.inputBank.aimDirection);
            Steps(1);
            Assert.Equal(Camera, body.inputBank.aimDirection);
            // Dividing by 30 times the fixed step turns one tick of travel at 30 units per second
            // into a unit vector.
            return body.transform.position * (1f / (30f * Time.fixedDeltaTime));
        }

        private static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, $"{actual} is not {expected}");

        [Fact]
        public void StepDashesAlongTheFlattenedMoveInputAtItsOwnSpeed()
        {
            Load();
            // The keys (1.2, 0.7, 1.6) lose their y and normalize to (0.6, 0, 0.8).
            AssertNear(new Vector3(0.6f, 0f, 0.8f), Dash(Spawn(), new Vector3(1.2f, 0.7f, 1.6f)));
        }

        [Fact]
        public void WithNoMoveInputStepDashesAlongTheFacingOrWithoutFallbackTheCamera()
        {
            Load();
            AssertNear(new Vector3(-1f, 0f, 0f), Dash(Spawn(), Vector3.zero));

            Set("DirectionalStep", "FallbackToFacing", false);
            AssertNear(Camera, Dash(Spawn(), Vector3.zero));
        }

        [Fact]
        public void WithoutAuthorityOrWhenDisabledStepKeepsTheGamesDash()
        {
            Load();
            // A body without authority dashes along Camera even though move input is given.
            AssertNear(Camera, Dash(Spawn(authority: false), new Vector3(1f, 0f, 0f)));

            Set("DirectionalStep", "Enabled", false);
            AssertNear(Camera, Dash(Spawn(), new Vector3(1f, 0f, 0f)));
        }
    }
}
