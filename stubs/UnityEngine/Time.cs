/*
 * Stand-in for Unity's Time and for the fixed-step part of the engine's player loop, which the host
 * (the example, the tests) runs: each step advances the clocks by fixedDeltaTime, sends Start to
 * behaviours that have not had it yet, then FixedUpdate to every live behaviour.
 */
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime => 0.02f;

        /// <summary>One fixed step of the engine's loop.</summary>
        public static void FixedStep()
        {
            fixedTime += fixedDeltaTime;
            time = fixedTime;
            foreach (var behaviour in Messages.live.Where(b => !b.started).ToArray())
            {
                behaviour.started = true;
                if (behaviour) Messages.Send(behaviour, "Start");
            }
            foreach (var behaviour in Messages.live.ToArray())
                if (behaviour && behaviour.started) Messages.Send(behaviour, "FixedUpdate");
        }
    }
}
