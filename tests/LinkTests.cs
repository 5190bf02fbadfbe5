/*
 * Drives the hammer-based linking flow through simulated clicks, key presses and frames. The flow
 * opens a machine menu, starts a link session, picks input and output chests, and saves the picks
 * to the machine's stored data. Session state is read back through LinkController's static Session
 * and SessionInputs, and link lines are found as LineRenderer objects in the scene. Other tests
 * cover refusals, cancellation, cleanup of chest names when links are dropped, and the lines added
 * to hover texts while the hammer is held.
 */
using System.Linq;
using HarmonyLib;
using StandIns;
using TMPro;
using UnityEngine;
using Xunit;

namespace FireKeeper.Tests
{
    public class LinkTests
    {
        /// <summary>
        /// Collects every line currently drawn, so asserts can count the link lines and check their
        /// start colors.
        /// </summary>
        private static LineRenderer[] Lines => Object.FindObjectsOfType<LineRenderer>();

        [Fact]
        public void LinkingWithTheHammerSavesInputsAndOutputs()
        {
            Game.NewWorld();
            var machine = Game.Place<Machine>("smelter", 0f, 6f);
            var input = Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f);
            var output = Game.Place<ChestTracker>("piece_chest_wood", 2.5f, 6f);
            Game.HoldHammer();
            // The frame lets the menu appear before it is checked.
            Game.Click(machine);
            Engine.Frame(0.02f);
            Assert.True(InventoryGui.IsVisible());
            Assert.Same(machine, MenuHost.CurrentMachine);
            Game.Press("Link");
            Engine.Frame(0.02f);
            Assert.Same(machine, LinkController.Session);
            Assert.Equal(machine.DisplayName, Game.Text("Title"));
            Assert.Equal(Lang.Get("link_step1"), Game.Text("Step"));
            Assert.Contains(Lang.Format("link_help_cancel", Lang.Get("key_backspace")), Game.Text("Help"));

            // In step one, clicks on chests collect inputs. Clicking the machine moves to step
            // two, where chests become outputs, and clicking the machine again saves and closes
            // the session.
            Game.Click(input);
            Assert.Contains("#1 " + input.DisplayName, Game.Text("Inputs"));
            Engine.Frame(0.02f);
            Assert.Equal(new[] { Connections.InputColor }, Lines.Select(l => l.startColor));
            Game.Click(machine);
            Assert.Equal(Lang.Get("link_step2"), Game.Text("Step"));
            // The chest already chosen as an input is refused as an output with the link_same
            // message.
            Game.Click(input);
            Assert.Equal(Lang.Get("link_same"), Game.Messages.Last());
            Game.Click(output);
            Assert.Contains("#1 " + output.DisplayName, Game.Text("Outputs"));
            Game.Click(machine);

            Assert.Null(LinkController.Session);
            Assert.Equal(Lang.Get("link_saved"), Game.Messages.Last());
            Assert.False(Game.Find("FireKeeper_LinkPanel").activeSelf);
            Assert.Equal(new[] { input.Id }, machine.Inputs);
            Assert.Equal(new[] { output.Id }, machine.Outputs);
            // Both lists are also stored in the machine's ZDO under the hashed fp_in and fp_out
            // keys, here with one id each.
            Assert.Equal(input.Id + "|" + output.Id, machine.Zdo.GetString("fp_in".GetStableHashCode()) + "|" + machine.Zdo.GetString("fp_out".GetStableHashCode()));

            // After saving, clicking a linked chest opens that chest's menu.
            Game.Click(input);
            Engine.Frame(0.02f);
            Assert.Same(input, MenuHost.CurrentChest);
            Game.Press("Close");
            Assert.False(InventoryGui.IsVisible());
            // Aiming at the machine with the hammer draws one input-colored and one output-colored
            // line; sorting by the red channel gives a fixed order for the comparison.
            World.AimAt(machine);
            Engine.Frame(0.02f);
            Assert.Equal(new[] { Connections.InputColor, Connections.OutputColor }, Lines.Select(l => l.startColor).OrderBy(c => c.r));
            // Unequipping the hammer removes all lines.
            World.Player.EquipItem(null);
            Engine.Frame(0.02f);
            Assert.Empty(Lines);
        }

        [Fact]
        public void LinkSession_TogglesCancelsAndRefuses()
        {
            Game.NewWorld();
            var machine = Game.Place<Machine>("smelter", 0f, 6f);
            var other = Game.Place<Machine>("blastfurnace", -6f, 2f);
            var chest = Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f);
            var privateChest = Game.Place<ChestTracker>("piece_chest_wood", 2.5f, 6f);
            // A private chest whose creator id differs from the player's cannot be linked.
            privateChest.Container.m_privacy = Container.PrivacySetting.Private;
            privateChest.Piece.SetCreator(42L);
            // Without the hammer, a click on the machine does not open its menu.
            Game.Click(machine);
            Assert.False(InventoryGui.IsVisible());

            Game.HoldHammer();
            LinkController.StartSession(machine);
            Game.Click(chest);
            // A second click on the same chest removes it again, leaving no inputs.
            Game.Click(chest);
            Assert.Empty(LinkController.SessionInputs);
            Game.Click(privateChest);
            Assert.Equal(Lang.Get("link_private"), Game.Messages.Last());
            Game.Click(other);
            Assert.Equal(Lang.Get("link_other_machine"), Game.Messages.Last());
            // Backspace ends the session and reports it as cancelled.
            ZInput.Press(KeyCode.Backspace);
            Engine.Frame(0.02f);
            Assert.Null(LinkController.Session);
            Assert.Equal(Lang.Get("link_cancelled"), Game.Messages.Last());

            LinkController.StartSession(machine);
            // Putting the hammer away also cancels a running session.
            World.Player.EquipItem(null);
            Engine.Frame(0.02f);
            Assert.Null(LinkController.Session);
            Assert.Equal(Lang.Get("link_cancelled"), Game.Messages.Last());

            // A ward placed by another creator id makes StartSession refuse with link_denied and
            // leave no session.
            Game.Place<PrivateArea>("guard_stone", -4f, 6f).GetComponent<Piece>().SetCreator(42L);
            Game.HoldHammer();
            LinkController.StartSession(machine);
            Assert.Null(LinkController.Session);
            Assert.Equal(Lang.Get("link_denied"), Game.Messages.Last());
        }

        [Fact]
        public void SavingLinks_ResetsDroppedChestsThatNoOtherMachineUses()
        {
            Game.NewWorld();
            var machine = Game.Place<Machine>("smelter", 0f, 6f);
            var second = Game.Place<Machine>("blastfurnace", -6f, 2f);
            var shared = Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f);
            var own = Game.Place<ChestTracker>("piece_chest_wood", 2.5f, 6f);
            var output = Game.Place<ChestTracker>("piece_chest_wood", 5f, 6f);
            Game.HoldHammer();
            // The shared chest is also an input of the second machine, and both chests then get a
            // custom name and color through their fp_name and fp_color values.
            Game.Link(machine, new[] { shared, own }, new[] { output });
            Game.Link(second, new[] { shared }, new Component[0]);
            foreach (var chest in new[] { shared, own }) { chest.Send("fp_name", "Ore"); chest.Send("fp_color", "3"); }

            // Linking the same two chests again toggles them out, as the empty Inputs shows. The
            // dropped own chest loses its name and color (empty and -1), while the shared chest
            // keeps them because the second machine still uses it.
            Game.Link(machine, new[] { shared, own }, new Component[0]);
            Assert.Equal(new long[0], machine.Inputs);
            Assert.Equal(("Ore", 3), (shared.CustomName, shared.ColorIndex));
            Assert.Equal((string.Empty, -1), (own.CustomName, own.ColorIndex));
        }

        [Fact]
        public void HoverTextsEndWithTheStatusAndClickHint()
        {
            Game.NewWorld();
            var smelter = Game.Place<Smelter>("smelter", 0f, 6f);
            var oven = Game.Place<CookingStation>("piece_oven", 4f, 6f);
            var chest = Game.Place<Container>("piece_chest_wood", -2.5f, 6f);
            chest.GetComponent<ChestTracker>().Send("fp_name", "Ores");
            // The plain texts are captured before the hammer is held, so the later comparisons
            // isolate what the hammer adds.
            var plain = (smelter.OnHoverAddOre(), oven.GetHoverText(), chest.GetHoverText());
            Game.HoldHammer();
            Engine.Frame(0.02f);
            // Machines get a status line for NoLinks plus the click hint, while the chest gets a
            // colored name line in front and only the click hint.
            var hint = "\n" + Lang.Format("hover_menu", Lang.Get("key_click"));
            var suffix = "\n" + Lang.Format("hover_status", MenuHost.StatusText(MachineStatus.NoLinks)) + hint;
            Assert.Equal(plain.Item1 + suffix, smelter.OnHoverAddOre());
            Assert.Equal(plain.Item2 + suffix, oven.GetHoverText());
            // The non-public HoverText method, called by reflection, must return the same text as
            // GetHoverText for the oven.
            Assert.Equal(plain.Item2 + suffix, AccessTools.Method(typeof(CookingStation), "HoverText").Invoke(oven, null));
            Assert.Equal("<color=#FFC061>Ores</color>\n" + plain.Item3 + hint, chest.GetHoverText());
            World.Player.EquipItem(null);
            Engine.Frame(0.02f);
            // Without the hammer, all three texts return to the captured plain ones.
            Assert.Equal(plain, (smelter.OnHoverAddOre(), oven.GetHoverText(), chest.GetHoverText()));
        }
    }
}
