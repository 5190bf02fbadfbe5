/*
 * Checks the plugin's start-up and shutdown. Loading must write a config file with every setting
 * key and create the English and French language files. It must also log the load line and attach
 * each Harmony patch class in the assembly to every method it targets. The unload test destroys
 * the plugin's GameObject and expects the link session, link lines, attack blocking and all
 * patches owned by the plugin GUID to be gone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using StandIns;
using UnityEngine;
using Xunit;

namespace FireKeeper.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadWritesSettingsAndLanguagesAndAppliesEveryPatch()
        {
            Game.NewWorld();
            var cfg = File.ReadAllText(Path.Combine(Game.ConfigPath, "zenbedor.valheim.firekeeper.cfg"));
            // Each key is searched as a line start followed by " = ", so a key that only appears
            // inside a comment line does not pass.
            foreach (var def in Game.Plugin.Config.Keys) Assert.Contains("\n" + def.Key + " = ", cfg);
            Assert.Contains("[Server - Capacity]", cfg);
            Assert.True(File.Exists(Path.Combine(Game.ConfigPath, "FireKeeper", "Languages", "English.txt")));
            Assert.True(File.Exists(Path.Combine(Game.ConfigPath, "FireKeeper", "Languages", "French.txt")));
            Assert.Contains("FireKeeper 1.0.0 chargé.", Game.Log);
            Assert.DoesNotContain("Échec du patch", Game.Log);
            foreach (var type in typeof(FireKeeperPlugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)))
            {
                // A patch class lists its targets either through a TargetMethods method or through
                // its HarmonyPatch attributes, which Merge combines into one declaring type,
                // method name and argument list.
                var listed = AccessTools.Method(type, "TargetMethods");
                var target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
                var methods = listed != null ? (IEnumerable<MethodBase>)listed.Invoke(null, null)
                    : new[] { AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes) };
                foreach (var method in methods)
                {
                    var info = Harmony.GetPatchInfo(method);
                    var patches = info == null ? Enumerable.Empty<Patch>() : info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers);
                    // A target passes only if one of its prefixes, postfixes, transpilers or
                    // finalizers belongs to this plugin and is declared in the class being
                    // checked; otherwise the message names the class and method.
                    Assert.True(patches.Any(p => p.owner == FireKeeperPlugin.PluginGuid && p.PatchMethod.DeclaringType == type), type.Name + " does not patch " + method);
                }
            }
        }
    }

    [Collection("Zz unload, last")]
    public class UnloadTests
    {
        [Fact]
        public void OnDestroyEndsLinkingAndRemovesPatches()
        {
            Game.NewWorld();
            var smelter = Game.Place<Machine>("smelter", 0f, 5f);
            var doses = FireKeeperPlugin.DosesPerSecond;
            // Clearing the setting makes the machine manager fail while the linked chest gives it
            // work.
            FireKeeperPlugin.DosesPerSecond = null;
            var input = Game.Place<ChestTracker>("piece_chest_wood", -2f, 5f);
            Game.Fill(input, "CopperOre", 5);
            smelter.Send("links", input.Id + "|");
            var before = Game.Log.Length;
            Engine.Run(3.5f);
            FireKeeperPlugin.DosesPerSecond = doses;
            // Over 3.5 seconds of updates exactly one such error line must appear, so the failure
            // is logged once rather than on every run.
            Assert.Single(Game.Log.Substring(before).Split('\n'), l => l.StartsWith("[Error  :FireKeeper] Erreur FireKeeper (MachineManager)"));
            World.Player.EquipItem(World.Give("FireKeeper_RedHammer", 1));
            LinkController.StartSession(smelter);
            // Adding an input to the session gives something to draw, so at least one line exists
            // a frame later.
            LinkController.SessionInputs.Add(Game.Place<ChestTracker>("piece_chest_wood", 2f, 5f).Id);
            Engine.Frame(0.1f);
            // While the red hammer is held, the player's attack is refused.
            Assert.False(World.Player.StartAttack(null, false));
            Assert.NotEmpty(Object.FindObjectsOfType<LineRenderer>());

            // Destroying the plugin's GameObject triggers its OnDestroy teardown, which the
            // asserts below check piece by piece.
            Object.Destroy(Game.Plugin.gameObject);

            Assert.Null(LinkController.Session);
            Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
            Assert.True(World.Player.StartAttack(null, false));
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo), p => p.Owners.Contains(FireKeeperPlugin.PluginGuid));
        }
    }
}
