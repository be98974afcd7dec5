/*
 * Stand-in for the game's effects: the catalog of effect prefabs by index and EffectManager's two
 * ways to spawn one. Drawing is the renderer's work, which the stand-in doesn't do.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum EffectIndex
    {
        Invalid = -1
    }

    public class EffectData
    {
        public float scale = 1f;
    }

    public class EffectDef
    {
        public GameObject prefab;
        public string prefabName;
    }

    public static class EffectCatalog
    {
        private static EffectDef[] defs = new EffectDef[0];

        public static EffectDef GetEffectDef(EffectIndex index) => (uint)index < defs.Length ? defs[(int)index] : null;

        public static EffectIndex FindEffectIndex(string prefabName) =>
            (EffectIndex)Array.FindIndex(defs, d => d.prefabName == prefabName);

        internal static void Init()
        {
            defs = Array.ConvertAll(new[] { "LaserFatherBeamEffect", "LaserBurstBeamEffect" },
                name => new EffectDef { prefab = new GameObject(name) { asset = true }, prefabName = name });
        }
    }

    public static class EffectManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit) { }
    }
}
