// The test host: loads the plug-in once through the stand-in loader, as the game does, and builds
// a new world from the stand-ins for each test. Tests run one at a time; the unload test runs last.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using StandIns;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("FireKeeper.Tests.ByName", "FireKeeper.Tests")]

namespace FireKeeper.Tests
{
    public sealed class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    internal static class Game
    {
        internal static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "firekeeper-tests-" + Environment.ProcessId);
        private static readonly StringWriter Output = new StringWriter();
        internal static readonly BaseUnityPlugin Plugin;

        static Game()
        {
            Paths.ConfigPath = ConfigPath;
            System.Console.SetOut(Output);
            Plugin = Chainloader.LoadPlugin(typeof(FireKeeperPlugin));
        }

        internal static string Log => Output.ToString();

        /// <summary>A new world with every setting at its default and the language in English.</summary>
        internal static void NewWorld(bool server = true)
        {
            foreach (ConfigDefinition def in Plugin.Config.Keys.ToList()) Plugin.Config[def].BoxedValue = Plugin.Config[def].DefaultValue;
            Engine.UnloadScene();
            World.Build(server);
            Engine.Frame(0.02f);
        }

        internal static T Place<T>(string prefab, float x, float z, bool playerBuilt = true) where T : Component =>
            World.Place(prefab, new Vector3(x, 0f, z), playerBuilt).GetComponent<T>();

        internal static void Fill(Component chest, string prefab, int amount) =>
            chest.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);

        internal static int Count(Component chest, string prefab) =>
            chest.GetComponent<Container>().GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>Every item lying in the world.</summary>
        internal static ItemDrop[] Dropped => UnityEngine.Object.FindObjectsOfType<ItemDrop>();

        internal static List<string> Messages => MessageHud.instance.m_shown.Select(m => m.text).ToList();

        internal static void HoldHammer() => World.Player.EquipItem(World.Give("FireKeeper_RedHammer", 1));

        /// <summary>Aims at the piece and presses Attack for one frame.</summary>
        internal static void Click(Component target)
        {
            World.AimAt(target);
            ZInput.Press("Attack");
            Engine.Frame(0.02f);
        }

        internal static GameObject Find(string name) =>
            World.Canvas.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).Where(go => go.name == name)
                .OrderBy(go => go.activeInHierarchy ? 0 : 1).First();

        internal static string Text(string name) => World.Canvas.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)
            .Where(t => t.name == name).OrderBy(t => t.gameObject.activeInHierarchy ? 0 : 1).First().text;

        internal static void Press(string button) => UnityEngine.EventSystems.EventSystem.Click(Find(button));

        /// <summary>Links the machine with the hammer, as a player does: menu, Link chests, clicks.</summary>
        internal static void Link(Component machine, Component[] inputs, Component[] outputs)
        {
            Click(machine);
            Engine.Frame(0.02f);
            Press("Link");
            Engine.Frame(0.02f);
            foreach (var chest in inputs) Click(chest);
            Click(machine);
            foreach (var chest in outputs) Click(chest);
            Click(machine);
        }

        internal static void ReloadTexts(string language = "English")
        {
            Localization.instance.SetLanguage("-");
            Lang.Get("reset");
            Localization.instance.SetLanguage(language);
            Lang.Get("reset");
        }
    }
}
