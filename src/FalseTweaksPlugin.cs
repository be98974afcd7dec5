/*
 * Plugin entry point. On Awake it attaches every feature as a component on the plugin's own
 * GameObject and initialises it with the shared config file, using the feature's type name as both
 * its config section and its log-source suffix.
 */
using System;
using BepInEx;

namespace FalseTweaks
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class FalseTweaksPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.eltevio.falsetweaks";
        public const string PluginName = "FalseTweaks";
        public const string PluginVersion = "1.0.0";

        private void Awake()
        {
            Add<Features.LunarStakesAgile>();
            Add<Features.LaserBurstAgile>();
            Add<Features.LaserCooldown>();
            Add<Features.LaserProc>();
            Add<Features.LaserNoFalloff>();
            Add<Features.WiderLaser>();
            Add<Features.LaserArmor>();
            Add<Features.LaserSecondary>();
            Add<Features.DirectionalStep>();
        }

        /// <summary>
        /// A feature that throws while being added or set up is logged and skipped, so the
        /// remaining features still load.
        /// </summary>
        private void Add<T>() where T : Feature
        {
            try
            {
                var feature = gameObject.AddComponent<T>();
                feature.Init(Config, typeof(T).Name);
            }
            catch (Exception e)
            {
                Logger.LogError($"{typeof(T).Name} failed to start: {e}");
            }
        }
    }
}
