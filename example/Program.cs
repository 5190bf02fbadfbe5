// The start: plays the loader's and the game's part. The plug-in is loaded as BepInEx loads it,
// a server world is built from the stand-ins, a player builds a smelter with two wood chests, and
// the frames run for the given seconds of game time before the plug-in is unloaded.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using FireKeeper;
using StandIns;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 60f;
Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
var plugin = Chainloader.LoadPlugin(typeof(FireKeeperPlugin));

World.Build(server: true);
var smelter = World.Place("smelter", new Vector3(0f, 0f, 6f));
var input = World.Place("piece_chest_wood", new Vector3(-2.5f, 0f, 6f));
World.Place("piece_chest_wood", new Vector3(2.5f, 0f, 6f));
input.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CopperOre"), 20);
input.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coal"), 20);

Engine.Run(seconds);
System.Console.WriteLine("Marteau Rouge : " + (ObjectDB.instance.GetItemPrefab("FireKeeper_RedHammer") != null ? "dans l'ObjectDB" : "absent")
    + (ObjectDB.instance.m_recipes.Exists(r => r.name == "Recipe_FireKeeper_RedHammer") ? " avec sa recette" : " sans recette")
    + ", " + (ZNetScene.instance.GetPrefab("FireKeeper_RedHammer") != null ? "dans la ZNetScene" : "absent de la ZNetScene"));
System.Console.WriteLine("Fonderie : " + (smelter.GetComponent("Machine") != null ? "machine attachée" : "sans machine")
    + ", coffres suivis : " + (input.GetComponent("ChestTracker") != null));
UnityEngine.Object.Destroy(plugin.gameObject);
System.Console.WriteLine("Fin après " + seconds + " s de jeu.");
