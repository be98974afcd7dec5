/*
 * Scopes one shared BepInEx config file to a single section, so each feature's entries are grouped
 * apart while all of them land in the same file.
 */
using System;
using BepInEx.Configuration;

namespace FalseTweaks
{
    /// <summary>
    /// Wraps ConfigFile so every feature puts its settings under its own
    /// [Section] and they all get collected into one .cfg by BepInEx.
    /// </summary>
    internal class FeatureConfig
    {
        private readonly ConfigFile file;
        private readonly string section;

        public FeatureConfig(ConfigFile file, string section)
        {
            this.file = file;
            this.section = section;
        }

        /// <summary>
        /// Entries are always bound under this wrapper's section; key, default and description pass
        /// straight through.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string oldSection, string key, T defaultValue, string description)
        {
            return file.Bind(section, key, defaultValue, description);
        }

        /// <summary>
        /// Forwards to the whole file's event, so handlers fire for a change to any section's
        /// setting, not only this one.
        /// </summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged
        {
            add => file.SettingChanged += value;
            remove => file.SettingChanged -= value;
        }
    }
}
