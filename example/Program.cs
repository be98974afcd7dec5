/*
 * The start. Does the loader's part (the plug-in on its own GameObject, as BepInEx loads it, with its
 * config file under BepInEx/config in the working folder) and the game's: its load, a run, then a
 * False Son body that fires the laser at a target, throws Lunar Stakes meanwhile, and dashes with
 * Step, then quits by destroying the plug-in's GameObject. The features log what they did; this
 * prints what a player would see.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates.FalseSon;
using FalseTweaks;
using RoR2;
using UnityEngine;

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<FalseTweaksPlugin>();
Console.WriteLine("Config file: " + Path.Combine(Paths.ConfigPath, FalseTweaksPlugin.PluginGUID + ".cfg"));

RoR2Application.Load();
new GameObject("Run").AddComponent<Run>();
Time.FixedStep();

var prefab = BodyCatalog.allBodyPrefabs.First(p => p.name == "FalseSonBody");
var skills = prefab.GetComponent<SkillLocator>();
foreach (var def in skills.secondary.skillFamily.variants.Concat(skills.special.skillFamily.variants).Select(v => v.skillDef))
    Console.WriteLine($"{def.skillName}: {Language.GetString(def.skillDescriptionToken)}");

var body = UnityEngine.Object.Instantiate(prefab).GetComponent<CharacterBody>();
var target = new GameObject("Target").AddComponent<HealthComponent>();
target.transform.position = new Vector3(1.4f, 0f, 60f);
Time.FixedStep();
Console.WriteLine($"Before the laser: armor {body.armor}, secondary on '{body.skillLocator.secondary.stateMachine.customName}'");

EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").SetNextState(new LaserFather());
Time.FixedStep();
body.skillLocator.secondary.stateMachine.SetNextState(new LunarStakes());
Time.FixedStep();
Console.WriteLine($"During the laser: armor {body.armor}, secondary on '{body.skillLocator.secondary.stateMachine.customName}',"
    + $" aiming {body.shouldAim}, target 1.4 m beside the beam 60 m away at health {target.health}");
for (int i = 0; i < 150; i++)
    Time.FixedStep();
Console.WriteLine($"After the laser: armor {body.armor}, secondary on '{body.skillLocator.secondary.stateMachine.customName}'");

body.inputBank.moveVector = new Vector3(1f, 0f, 0f);
var start = body.transform.position;
EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetNextState(new Step());
for (int i = 0; i < 20; i++)
    Time.FixedStep();
Console.WriteLine($"Step with the camera on {body.inputBank.aimDirection} and the keys on {body.inputBank.moveVector}: moved {body.transform.position - start}");

UnityEngine.Object.Destroy(loader);
