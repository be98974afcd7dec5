/*
 * What the loader, the game and the engine do around the plug-in, for the tests: a config folder of
 * the test's own, the plug-in loaded as BepInEx loads it, the game's load, spawned bodies, fixed
 * steps, and the console's log lines. Everything it made is destroyed when the test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using FalseTweaks;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FalseTweaks.Tests
{
    public abstract class Host : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();
        private readonly List<Hook> watchers = new List<Hook>();
        protected FalseTweaksPlugin plugin;

        protected Host()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "falsetweaks-tests", Guid.NewGuid().ToString());
            BodyCatalog.availability = new ResourceAvailability();
            Console.SetOut(log);
        }

        protected static string ConfigFile => Path.Combine(Paths.ConfigPath, FalseTweaksPlugin.PluginGUID + ".cfg");
        protected string Log => log.ToString();

        /// <summary>Writes the config as a user would, loads the plug-in as the loader does, then
        /// runs the game's load.</summary>
        protected void Load(string config = null)
        {
            if (config != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(ConfigFile, config);
            }
            plugin = new GameObject("BepInEx_Manager").AddComponent<FalseTweaksPlugin>();
            RoR2Application.Load();
        }

        /// <summary>Watches a game method with a hook of the test's own; call it before Load, so the
        /// plug-in's hooks run first and this one sees what they hand on.</summary>
        protected void Watch(MethodBase method, string hook) =>
            watchers.Add(new Hook(method, GetType().GetMethod(hook, BindingFlags.NonPublic | BindingFlags.Static)));

        /// <summary>A user's change of a setting while the game runs.</summary>
        protected void Set<T>(string section, string key, T value) => plugin.Config.Bind(section, key, value, "").Value = value;

        protected static GameObject Prefab(string name) => BodyCatalog.allBodyPrefabs.First(p => p.name == name);

        /// <summary>Spawns a body from its prefab as the game does, and starts it.</summary>
        protected static CharacterBody Spawn(string prefab = "FalseSonBody", bool authority = true)
        {
            var body = UnityEngine.Object.Instantiate(Prefab(prefab)).GetComponent<CharacterBody>();
            body.hasEffectiveAuthority = authority;
            Steps(1);
            return body;
        }

        protected static EntityStateMachine Machine(CharacterBody body, string name) =>
            EntityStateMachine.FindByCustomName(body.gameObject, name);

        protected static void Steps(int count)
        {
            for (int i = 0; i < count; i++)
                Time.FixedStep();
        }

        public void Dispose()
        {
            foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                UnityEngine.Object.Destroy(behaviour.gameObject);
            foreach (var hook in watchers)
                hook.Dispose();
            Console.SetOut(console);
            if (Directory.Exists(Paths.ConfigPath))
                Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
