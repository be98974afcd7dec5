/*
 * Stand-in for the game's load and run start. The host calls Load once the plug-ins are loaded:
 * languages, effects and bodies are set up, the body catalog becomes available, then onLoad fires.
 * A Run raises onRunStartGlobal when it starts.
 */
using System;
using UnityEngine;

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onLoad;

        public static void Load()
        {
            Language.Init();
            EffectCatalog.Init();
            BodyCatalog.Init();
            BodyCatalog.availability.MakeAvailable();
            onLoad?.Invoke();
        }
    }

    public class Run : MonoBehaviour
    {
        public static event Action<Run> onRunStartGlobal;

        private void Start() => onRunStartGlobal?.Invoke(this);
    }
}
