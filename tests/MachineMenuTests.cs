/*
 * Exercises the machine menu window opened through MenuHost. It covers the status, input, stock
 * and autonomy fields, the power, safe and smoke switches, the window's scale and drag position,
 * and the duration and clock formatters. Open shows a machine's menu and runs 0.3 seconds so the
 * window fills its fields before they are read. Fields and buttons are found by GameObject name
 * and clicked through the event system.
 */
using System.Linq;
using StandIns;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace FireKeeper.Tests
{
    public class MachineMenuTests
    {
        private static void Open(Machine m)
        {
            MenuHost.OpenMachine(m);
            Engine.Run(0.3f);
        }

        [Fact]
        public void MenuShowsTheLinkedSmelterAndItsPowerSwitch()
        {
            Game.NewWorld();
            var m = Game.Place<Machine>("smelter", 0f, 6f);
            var input = Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f);
            Game.Fill(input, "CopperOre", 30);
            Game.Fill(input, "Coal", 40);
            m.Send("links", input.Id + "|");
            Engine.Run(2f);
            Game.HoldHammer();
            Game.Click(m);
            Engine.Run(0.3f);
            // While the machine menu is open, the crafting panel is hidden through its CanvasGroup
            // alpha, which goes back to 1 when the menu closes.
            Assert.Equal(0f, InventoryGui.instance.m_crafting.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(m.DisplayName, Game.Text("Title"));
            Assert.Equal(MenuHost.StatusText(MachineStatus.Running), Game.Text("Status"));
            // Of 30 ore and 40 coal put in the chest, the smelter has taken 20 of each after two
            // seconds, leaving 10 ore and 20 coal shown as available.
            Assert.Equal("Copper ore : 20 / 20", Game.Text("Input"));
            Assert.Equal("Copper ore : <color=#FFC061>10</color>\nCoal : <color=#FFC061>20</color>", Game.Text("Available"));
            // The expected autonomy is computed as 30 * 30 seconds minus the machine's BakeTimer.
            Assert.Equal(Lang.Format("autonomy", MenuHost.Duration(30 * 30 - m.BakeTimer)), Game.Text("Autonomy"));
            Assert.StartsWith("<color=#5AFF73>\u2022</color> " + Lang.Get("links_inputs") + " : <color=#FFC061>1</color>", Game.Text("Inputs"));
            Assert.False(Game.Find("SafeRow").activeSelf);

            EventSystem.Click(Game.Find("PowerSwitch"));
            Engine.Run(2f);
            // Switching the power off stops the machine but keeps its 20 queued ore and its links.
            Assert.Equal((MachineStatus.Off, 20), (m.ReadStatus(), m.QueueSize));
            Assert.Equal(MenuHost.StatusText(MachineStatus.Off), Game.Text("Status"));
            Assert.Equal(new[] { input.Id }, m.Inputs);
            EventSystem.Click(Game.Find("PowerSwitch"));
            Engine.Run(2f);
            Assert.Equal(MachineStatus.Running, m.ReadStatus());

            Game.Press("Close");
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal(1f, InventoryGui.instance.m_crafting.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void SafeAndSmokeSwitches_StopRadiatorsAndSmokeUnlessRefused()
        {
            Game.NewWorld();
            var refinery = Game.Place<Machine>("eitrrefinery", 0f, 6f);
            Open(refinery);
            // The smelter's safe row is hidden, while the refinery shows it at a fixed height.
            Assert.Equal(-426f, ((RectTransform)Game.Find("SafeRow").transform).anchoredPosition.y);
            // The safe switch disables every Radiator on the refinery, with SecPerProduct expected
            // at 42; turning the switch back on re-enables the radiators.
            EventSystem.Click(Game.Find("SafeSwitch"));
            Engine.Run(2f);
            Assert.All(refinery.GetComponentsInChildren<Radiator>(), r => Assert.False(r.enabled));
            Assert.Equal(42f, refinery.SecPerProduct);
            EventSystem.Click(Game.Find("SafeSwitch"));
            Engine.Run(2f);
            Assert.All(refinery.GetComponentsInChildren<Radiator>(), r => Assert.True(r.enabled));

            EventSystem.Click(Game.Find("SmokeSwitch"));
            Engine.Run(2f);
            Assert.False(refinery.GetComponentInChildren<SmokeSpawner>().enabled);
            EventSystem.Click(Game.Find("SmokeSwitch"));
            // Setting cat to 3 makes the smoke switch refuse with a message formatted from 3 and
            // 2, and SmokeOff stays false.
            refinery.Send("cat", "3");
            EventSystem.Click(Game.Find("SmokeSwitch"));
            Assert.Equal(Lang.Format("smoke_locked", 3, 2), Game.Messages.Last());
            Assert.False(refinery.SmokeOff);

            // A ward owned by another creator id blocks the power switch: access_denied is shown,
            // the machine stays on, and the switch still shows on.
            Game.Place<PrivateArea>("guard_stone", 1f, 6f).GetComponent<Piece>().SetCreator(42L);
            EventSystem.Click(Game.Find("PowerSwitch"));
            Assert.Equal(Lang.Get("access_denied"), Game.Messages.Last());
            Assert.False(refinery.IsOff);
            Assert.True(Game.Find("PowerSwitch").GetComponent<UiSwitch>().IsOn);
        }

        [Fact]
        public void Window_KeepsItsDraggedPlaceAndClosesWithItsMachine()
        {
            Game.NewWorld();
            FireKeeperPlugin.WindowScale.Value = 2f;
            var m = Game.Place<Machine>("smelter", 0f, 6f);
            Open(m);
            var window = (RectTransform)Game.Find("FireKeeper_MachineMenu").transform;
            // With WindowScale at 2, the test expects a scale of 1080 * 0.94 / 646, about 1.571,
            // rather than 2.
            Assert.Equal(1080f * 0.94f / 646f, window.localScale.x, 3);
            // Dragging the handle from (900, 500) to (800, 480) moves the window by (-100, -20),
            // and that position must survive hiding and reopening.
            EventSystem.Drag(Game.Find("DragHandle"), new Vector2(900f, 500f), new Vector2(800f, 480f));
            InventoryGui.instance.Hide();
            Open(m);
            Assert.Equal(new Vector2(-100f, -20f), window.anchoredPosition);
            // Destroying the machine closes both its menu and the inventory GUI.
            Object.Destroy(m.gameObject);
            Engine.Run(0.3f);
            Assert.False(window.gameObject.activeSelf);
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact]
        public void DurationAndClock_RoundUpAndFormat()
        {
            Game.NewWorld();
            // Expected results: 45 becomes 45 s, 119 becomes 1 min, 3725 becomes 1 h 02 min, and
            // NaN gives the autonomy_none text.
            Assert.Equal(new[] { "45 s", "1 min", "1 h 02 min", Lang.Get("autonomy_none") }, new[] { 45f, 119f, 3725f, float.NaN }.Select(MenuHost.Duration));
            // Clock shows minutes and seconds: 125.3 gives 2:06, 3700 gives 61:40 with no hour
            // field, and a negative time gives 0:00.
            Assert.Equal(new[] { "2:06", "61:40", "0:00" }, new[] { 125.3f, 3700f, -4f }.Select(MenuHost.Clock));
        }
    }
}
