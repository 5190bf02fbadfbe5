/*
 * Exercises the catalyst boost on smelters, both through the inventory screen and through messages
 * sent straight to a machine. Each test starts from Game.NewWorld, which resets every setting to
 * its default. It builds smelters linked to an input chest stocked with ore and coal and to an
 * output chest, then advances the clock with Engine.Run. The tests then check slot timers, copper
 * counts, the player's inventory and the last HUD message. They cover insertion by click and drag,
 * slot order and burning, refusals, refunds sent over the routed RPC, and what drops when a
 * machine is removed.
 */
using System.Linq;
using StandIns;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace FireKeeper.Tests
{
    public class BoostTests
    {
        /// <summary>
        /// Sender id passed to ZRoutedRpc.Deliver in the refund test.
        /// </summary>
        private const long Server = 1L;

        /// <summary>
        /// Puts a smelter at (x, 8) with one chest two units to its left and one two units to its
        /// right, both at z 4. The left chest gets 10 CopperOre and 10 Coal. The "links" payload is
        /// the input id, a bar, then the output id, so the left chest becomes the input and the
        /// returned one the output.
        /// </summary>
        private static Machine Linked(float x, out ChestTracker output)
        {
            var m = Game.Place<Machine>("smelter", x, 8f);
            var input = Game.Place<ChestTracker>("piece_chest_wood", x - 2f, 4f);
            output = Game.Place<ChestTracker>("piece_chest_wood", x + 2f, 4f);
            Game.Fill(input, "CopperOre", 10);
            Game.Fill(input, "Coal", 10);
            m.Send("links", input.Id + "|" + output.Id);
            return m;
        }

        /// <summary>
        /// Clicking while the hammer is equipped opens the machine's menu, and one short frame lets
        /// it build before the grid is clicked.
        /// </summary>
        private static void OpenMenu(Machine m)
        {
            Game.HoldHammer();
            Game.Click(m);
            Engine.Frame(0.02f);
        }

        /// <summary>
        /// The player's own grid in the open inventory screen; clicks here stand for the player's
        /// inventory actions.
        /// </summary>
        private static InventoryGrid Grid => InventoryGui.instance.m_playerGrid;

        [Fact]
        public void ShiftClickedCatalystSpeedsTheSmelterUp()
        {
            Game.NewWorld();
            // Two identical linked smelters ten units apart, only one of them boosted, so the
            // copper counts below show the effect of the catalyst.
            var boosted = Linked(-5f, out var fast);
            Linked(5f, out var slow);
            OpenMenu(boosted);
            var cores = World.Give("SurtlingCore", 3);
            // Move is the shift-click: with the machine menu open it sends one core from the stack
            // of 3 into slot 0, leaving 2.
            Grid.OnLeftClick(cores.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.Equal(2, cores.m_stack);
            Assert.Equal(600f, boosted.CatalystTime(0));
            Assert.Equal(Lang.Format("boost_added", 1), Game.Messages.Last());
            // 22 seconds in half-second steps: the boosted smelter is expected to finish one
            // copper while the plain one finishes none, and slot 0's timer has started counting
            // down.
            Engine.Run(22f, 0.5f);
            Assert.Equal((1, 0), (Game.Count(fast, "Copper"), Game.Count(slow, "Copper")));
            Assert.Equal(1, boosted.ActiveCatalysts);
            Assert.True(boosted.CatalystTime(0) < 600f);

            // After a right-click and a select-click on the two remaining cores, dropping them on
            // Slot2 inserts both: the count goes from 1 to 3, the stack empties and nothing stays
            // on the drag cursor.
            Grid.OnRightClick(cores.m_gridPos);
            Grid.OnLeftClick(cores.m_gridPos, InventoryGrid.Modifier.Select);
            EventSystem.Drop(Game.Find("Slot2"));
            Assert.Equal((3, 0), (boosted.ActiveCatalysts, cores.m_stack));
            Assert.Null(MenuHost.DragItem);
        }

        [Fact]
        public void Catalysts_FillSlotsInOrderBurnOneAtATimeAndRefundTheRest()
        {
            Game.NewWorld();
            var m = Linked(0f, out _);
            // An unlinked smelter with no ore, used to show that a catalyst does not burn where
            // nothing is smelted.
            var idle = Game.Place<Machine>("smelter", 6f, 12f);
            idle.Send("cat", "1");
            m.Send("cat", "2");
            // Two cores fill slots 0 and 1 in order at 600 each; slots 2 and 3 stay at 0.
            Assert.Equal(new[] { 600f, 600f, 0f, 0f }, Enumerable.Range(0, 4).Select(m.CatalystTime));
            // With "off" set to "1", five seconds pass and the two timers still add up to 1200, so
            // nothing burns.
            m.Send("off", "1");
            Engine.Run(5f);
            Assert.Equal(1200f, m.CatalystTime(0) + m.CatalystTime(1));
            m.Send("off", "0");
            Engine.Run(10f);
            // After "off" is set to "0", only slot 0 counts down while slot 1 waits at 600, so one
            // catalyst burns at a time.
            Assert.True(m.CatalystTime(0) < 600f && m.CatalystTime(1) == 600f);
            Assert.Equal(600f, idle.CatalystTime(0));
            // With two active catalysts, the seconds per product must equal 30 divided by
            // BoostMultiplier(2), to three decimals: a multiplier of 2 would give 15.
            Assert.Equal(Settings.BoostMultiplier(2) * 1f, 30f / m.SecPerProduct, 3);

            // Two slots are taken, so five more cores fill the last two and the other 3 go back to
            // the player.
            m.Send("cat", "5");
            Assert.Equal(4, m.ActiveCatalysts);
            Assert.Equal(3, World.Player.GetInventory().CountItems("$item_surtlingcore"));
        }

        [Fact]
        public void InsertCatalyst_RefusesWrongItemFullSlotsUnboostableAndWards()
        {
            Game.NewWorld();
            var m = Linked(0f, out _);
            var frost = Game.Place<Machine>("piece_FrostKiln", -6f, 2f);
            OpenMenu(m);
            // A coal dropped on a slot is refused, and the message names the item that is
            // accepted.
            Grid.OnLeftClick(World.Give("Coal", 1).m_gridPos, InventoryGrid.Modifier.Select);
            EventSystem.Click(Game.Find("Slot0"));
            Assert.Equal(Lang.Format("boost_wrong", MenuHost.ItemName("SurtlingCore")), Game.Messages.Last());
            // Each case closes the screen so that the next menu opens fresh.
            InventoryGui.instance.Hide();

            m.Send("smoke", "0");
            OpenMenu(m);
            var cores = World.Give("SurtlingCore", 5);
            // Three shift-clicks from a stack of five: the test expects two catalysts to be
            // accepted and the third click to be refused with boost_full.
            for (int i = 0; i < 3; i++) Grid.OnLeftClick(cores.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.Equal((2, Lang.Get("boost_full")), (m.ActiveCatalysts, Game.Messages.Last()));
            InventoryGui.instance.Hide();

            // The frost kiln's menu is opened directly; a core dropped on its slot is refused with
            // boost_none.
            MenuHost.OpenMachine(frost);
            Engine.Frame(0.02f);
            Grid.OnLeftClick(World.Give("SurtlingCore", 1).m_gridPos, InventoryGrid.Modifier.Select);
            EventSystem.Drop(Game.Find("Slot0"));
            Assert.Equal(Lang.Get("boost_none"), Game.Messages.Last());
            InventoryGui.instance.Hide();

            // A ward created by player 42, one unit from the machine, blocks the local player: the
            // shift-click is refused and the count stays at 2.
            Game.Place<PrivateArea>("guard_stone", 1f, 8f).GetComponent<Piece>().SetCreator(42L);
            MenuHost.OpenMachine(m);
            Engine.Frame(0.02f);
            Grid.OnLeftClick(cores.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.Equal((2, Lang.Get("access_denied")), (m.ActiveCatalysts, Game.Messages.Last()));
        }

        [Fact]
        public void RefundGivesItemsAndDropsWhatDoesNotFit()
        {
            Game.NewWorld();
            // A refund of 3 cores that fits goes straight into the player's inventory.
            ZRoutedRpc.instance.Deliver(Server, "FireKeeper_Refund", "SurtlingCore", 3);
            Assert.Equal(3, World.Player.GetInventory().CountItems("$item_surtlingcore"));
            // 1550 stone leave no room, so all 30 refunded cores are expected to land on the
            // ground.
            World.Give("Stone", 50 * 31);
            ZRoutedRpc.instance.Deliver(Server, "FireKeeper_Refund", "SurtlingCore", 30);
            Assert.Equal(30, Game.Dropped.Where(d => d.m_itemData.m_shared.m_name == "$item_surtlingcore").Sum(d => d.m_itemData.m_stack));
        }

        [Fact]
        public void DestroyingAMachineDropsPendingAndUnspentCatalystsAndResetsChests()
        {
            Game.NewWorld();
            FireKeeperPlugin.RecoverMinutes.Value = 9f;
            var m = Linked(0f, out var output);
            var input = Chests.Get(m.Inputs[0]);
            // The chests are named and coloured first so that the reset on removal can be checked
            // at the end.
            input.Send("fp_name", "Ores");
            output.Send("fp_color", "2");
            Engine.Run(2f);
            m.Send("cat", "2");
            Engine.Run(70f, 0.5f);
            // The output chest is packed with stone, and copper is topped up to 50, before three
            // more ore are put in the smelter.
            Game.Fill(output, "Stone", 450);
            Game.Fill(output, "Copper", 50 - Game.Count(output, "Copper"));
            m.Send("cat", "1");
            m.Smelter.Spawn("CopperOre", 3);
            var at = m.Smelter.m_outputPoint.position;

            // Removing the machine must drop 3 copper and 2 cores, all within two units of the
            // smelter's output point, and clear the name and colour of the linked chests.
            m.GetComponent<WearNTear>().Remove();

            var drops = Game.Dropped.GroupBy(d => d.m_itemData.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));
            Assert.Equal(3, drops["Copper"]);
            Assert.Equal(2, drops["SurtlingCore"]);
            Assert.All(Game.Dropped, d => Assert.True(Vector3.Distance(d.transform.position, at) < 2f));
            Assert.Equal((string.Empty, -1), (input.CustomName, output.ColorIndex));
        }
    }
}
