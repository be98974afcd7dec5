/*
 * Abstract base for features: Init gives a subclass its section-scoped config and its own named
 * log source, then calls the subclass's Setup.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace FalseTweaks
{
    /// <summary>
    /// Base class for a feature. Each feature is its own MonoBehaviour and owns
    /// its own config section, its own logger, and its own hooks.
    /// </summary>
    internal abstract class Feature : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        protected FeatureConfig Config { get; private set; }

        /// <summary>
        /// Call once after the component is added; Config and Logger stay null until then, and
        /// Setup relies on both being set.
        /// </summary>
        public void Init(ConfigFile file, string featureName)
        {
            Config = new FeatureConfig(file, featureName);
            Logger = BepInEx.Logging.Logger.CreateLogSource("FalseTweaks." + featureName);
            Setup();
        }

        protected abstract void Setup();
    }
}
