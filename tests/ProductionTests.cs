/*
 * Covers automatic production by linked machines: pulling ore and fuel from input chests,
 * delivering products to outputs, and holding products when outputs are full. It also covers
 * sharing the per-second dose budget, capacity and speed settings, and the seed reserve for
 * windmills. Links writes comma-separated input and output ids, split by a bar, into the machine's
 * links value, the same form other tests write by hand. Queue reads the machine's queued ore
 * count.
 */
using System.Linq;
using StandIns;
using UnityEngine;
using Xunit;

namespace FireKeeper.Tests
{
    public class ProductionTests
    {
        private static void Links(Machine m, ChestTracker[] inputs, ChestTracker[] outputs) =>
            m.Send("links", string.Join(",", inputs.Select(c => c.Id)) + "|" + string.Join(",", outputs.Select(c => c.Id)));

        private static int Queue(Machine m) => m.QueueSize;

        [Fact]
        public void LinkedSmelterRunsFromChestToChest()
        {
            Game.NewWorld();
            var smelter = Game.Place<Machine>("smelter", 0f, 6f);
            var input = Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f);
            var output = Game.Place<ChestTracker>("piece_chest_wood", 2.5f, 6f);
            Game.Fill(input, "CopperOre", 5);
            Game.Fill(input, "Coal", 20);
            Game.HoldHammer();
            Game.Link(smelter, new[] { input }, new[] { output });
            // After 3 seconds, all 5 ore sit in the smelter's queue.
            Engine.Run(3f);
            Assert.Equal(0, Game.Count(input, "CopperOre"));
            Assert.Equal(5, Queue(smelter));
            Engine.Run(35f, 0.5f);
            // The first product arrives as a single stack of 1 in the output chest.
            Assert.Equal(new[] { 1 }, output.Inventory.GetAllItems().Select(i => i.m_stack));
            Engine.Run(150f, 0.5f);
            Assert.Equal(5, Game.Count(output, "Copper"));
            // Only 5 of the 20 coal left the chest, and nothing was dropped on the ground, so all
            // the copper went to the output.
            Assert.Equal(15, Game.Count(input, "Coal"));
            Assert.Equal(5L, smelter.Made);
            Assert.Empty(Game.Dropped);
        }

        [Fact]
        public void FullOutputs_PendAndBlockUntilRoomFrees()
        {
            Game.NewWorld();
            var smelter = Game.Place<Machine>("smelter", 0f, 6f);
            var input = Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f);
            var output = Game.Place<ChestTracker>("piece_chest_wood", 2.5f, 6f);
            Game.Fill(input, "CopperOre", 3);
            Game.Fill(input, "Coal", 10);
            // Nine stacks of stone and one full stack of copper leave no room for more copper.
            Game.Fill(output, "Stone", 9 * 50);
            Game.Fill(output, "Copper", 50);
            Links(smelter, new[] { input }, new[] { output });
            Engine.Run(40f, 0.5f);
            Assert.Equal((MachineStatus.OutputFull, 3), (smelter.ReadStatus(), Queue(smelter)));
            // Forcing two products now counts them in Made and leaves the smelter blocked,
            // inactive and with no queued ore.
            smelter.Smelter.Spawn("CopperOre", 2);
            Assert.True(smelter.Blocked);
            Assert.False(smelter.Smelter.IsActive());
            Assert.Equal(string.Empty, smelter.Smelter.GetQueuedOre());
            Assert.Equal(2L, smelter.Made);

            output.Inventory.RemoveItem(output.Inventory.GetAllItems().First(i => i.m_dropPrefab.name == "Stone"));
            Engine.Run(2f);
            // Freeing one stone stack lets the two held products in (50 + 2 = 52) and the smelter
            // resumes; the next smelt brings the total to 53.
            Assert.Equal(52, Game.Count(output, "Copper"));
            Assert.Equal(MachineStatus.Running, smelter.ReadStatus());
            Engine.Run(30f, 0.5f);
            Assert.Equal(53, Game.Count(output, "Copper"));
        }

        [Fact]
        public void DoseBudget_IsSharedEmptiestFirstAndIdleMachinesSleep()
        {
            Game.NewWorld();
            FireKeeperPlugin.DosesPerSecond.Value = 8;
            var input = Game.Place<ChestTracker>("piece_chest_wood", 0f, 3f);
            var machines = new[] { -6f, 0f, 6f }.Select(x => Game.Place<Machine>("smelter", x, 8f)).ToArray();
            foreach (var m in machines) Links(m, new[] { input }, new ChestTracker[0]);
            var ore = World.Give("CopperOre", 5);
            // The middle smelter gets 5 ore by hand, so it starts fuller than its neighbors.
            for (int i = 0; i < 5; i++) machines[1].Smelter.OnAddOre(null, World.Player, ore);
            Game.Fill(input, "CopperOre", 100);
            Engine.Run(1f);
            // In one second, 8 doses are handed out as 3 + 2 + 3, with more going to the emptier
            // machines.
            Assert.Equal(new[] { 3, 7, 3 }, machines.Select(Queue));

            var idle = Game.Place<Machine>("blastfurnace", 0f, 14f);
            var empty = Game.Place<ChestTracker>("piece_chest_wood", 3f, 14f);
            Links(idle, new[] { empty }, new ChestTracker[0]);
            Engine.Run(2f);
            // A machine whose inputs are empty sleeps. Filling a linked chest wakes it at once,
            // before any further update, and one second later it has queued the scrap.
            Assert.True(idle.Asleep);
            Game.Fill(empty, "BlackMetalScrap", 1);
            Assert.False(idle.Asleep);
            Engine.Run(1f);
            Assert.Equal(1, Queue(idle));
        }

        [Fact]
        public void CapacityAndSpeed_FollowSettingsExceptNoBonus()
        {
            Game.NewWorld();
            FireKeeperPlugin.MetalCapacity.Value = 3;
            FireKeeperPlugin.KilnCapacity.Value = 4;
            FireKeeperPlugin.KilnSpeed.Value = 2f;
            FireKeeperPlugin.NoBonusOutputs.Value = "Iron";
            FireKeeperPlugin.NoBonusPrefabs.Value = string.Empty;
            var smelter = Game.Place<Machine>("smelter", 0f, 6f);
            var kiln = Game.Place<Machine>("charcoal_kiln", 5f, 6f);
            var frost = Game.Place<Machine>("piece_FrostKiln", -5f, 6f);
            var input = Game.Place<ChestTracker>("piece_chest_wood", 0f, 3f);
            Game.Fill(input, "IronScrap", 50);
            Links(smelter, new[] { input }, new ChestTracker[0]);
            Engine.Run(3f);
            // The kiln's 100 and 7.5 equal the frost kiln's 25 and 15 scaled by the kiln capacity
            // factor 4 and speed factor 2.
            Assert.Equal((30, 30), (smelter.MaxOre, smelter.MaxFuel));
            Assert.Equal((100, 7.5f), (kiln.MaxOre, kiln.SecPerProduct));
            Assert.Equal((25, 15f), (frost.MaxOre, frost.SecPerProduct));
            // With iron listed in NoBonusOutputs, the smelter fed iron scrap queues only 10
            // although MaxOre reports 30.
            Assert.Equal(10, Queue(smelter));
        }

        [Fact]
        public void SeedReserve_StaysInWindmillInputs()
        {
            Game.NewWorld();
            var mill = Game.Place<Machine>("windmill", -4f, 8f);
            var barley = Game.Place<ChestTracker>("piece_chest_wood", -4f, 3f);
            Game.Fill(barley, "Barley", 60);
            Links(mill, new[] { barley }, new ChestTracker[0]);
            Engine.Run(5f);
            // Of 60 barley, 10 are queued and 50 stay in the chest.
            Assert.Equal((50, 10), (Game.Count(barley, "Barley"), Queue(mill)));
        }

        [Fact]
        public void UnlinkedSmelter_SpawnsStackedAndCounts()
        {
            Game.NewWorld();
            var smelter = Game.Place<Smelter>("smelter", 0f, 6f);
            var ore = World.Give("CopperOre", 3);
            var coal = World.Give("Coal", 3);
            for (int i = 0; i < 3; i++) { smelter.OnAddOre(null, World.Player, ore); smelter.OnAddFuel(null, World.Player, coal); }
            Engine.Run(100f, 0.5f);
            // Without links, the three products drop as one stack of 3 and are still counted in
            // Made.
            Assert.Equal(new[] { 3 }, Game.Dropped.Select(d => d.m_itemData.m_stack));
            Assert.Equal(3L, smelter.GetComponent<Machine>().Made);
        }

        [Fact]
        public void SmelterTakesOnlyItsOwnOreAndFuel()
        {
            Game.NewWorld();
            var smelter = Game.Place<Smelter>("smelter", 0f, 6f);
            var wood = World.Give("Wood", 5);
            // Wood is refused as both ore and fuel, and the offered stack keeps all 5 items.
            Assert.False(smelter.OnAddOre(null, World.Player, wood));
            Assert.False(smelter.OnAddFuel(null, World.Player, wood));
            Assert.Equal(5, wood.m_stack);
            Assert.True(smelter.OnAddOre(null, World.Player, World.Give("CopperOre", 1)));
            Assert.True(smelter.OnAddFuel(null, World.Player, World.Give("Coal", 1)));
        }
    }
}
