/*
 * Tests ovens linked to an input and an output chest. They take raw meat and wood from the input,
 * cook into the output, and never let finished food turn to coal while linked. LinkedOven places
 * the oven and two chests and writes both chest ids into the oven's links value. Slot0 is the
 * hashed ZDO key that the test reads for the first slot's item name and time.
 */
using System.Linq;
using StandIns;
using UnityEngine;
using Xunit;

namespace FireKeeper.Tests
{
    public class OvenTests
    {
        private static readonly int Slot0 = "slot0".GetStableHashCode();

        private static Machine LinkedOven(out ChestTracker input, out ChestTracker output)
        {
            var oven = Game.Place<Machine>("piece_oven", 0f, 6f);
            input = Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f);
            output = Game.Place<ChestTracker>("piece_chest_wood", 2.5f, 6f);
            oven.Send("links", input.Id + "|" + output.Id);
            return oven;
        }

        [Fact]
        public void OvenCooksFromInputChestIntoOutputChest()
        {
            Game.NewWorld();
            var oven = LinkedOven(out var input, out var output);
            Game.Fill(input, "RawMeat", 6);
            Game.Fill(input, "Wood", 20);
            Engine.Run(2f);
            // From 6 meat the oven takes 4, matching the 0 / 4 menu line later, and leaves 2; 10
            // of the 20 wood become 10 fuel.
            Assert.Equal((4, 2), (oven.QueueSize, Game.Count(input, "RawMeat")));
            Assert.Equal(10f, oven.Fuel);
            Assert.Equal(10, Game.Count(input, "Wood"));
            Engine.Run(60f, 0.5f);
            Assert.Equal(6, Game.Count(output, "CookedMeat"));
            Assert.Equal(6L, oven.Made);
            Assert.Equal(0, oven.QueueSize);

            MenuHost.OpenMachine(oven);
            Engine.Run(0.3f);
            Assert.Equal(Lang.Get("boost_never_oven"), Game.Text("Hint"));
            Assert.Equal("Raw meat : 0 / 4", Game.Text("Input"));
            Assert.Equal(0, oven.BoostSlots);
        }

        [Fact]
        public void LinkedOven_NeverOvercooksAndCapsCatchUp()
        {
            Game.NewWorld();
            var oven = LinkedOven(out var input, out var output);
            // The output is filled with stone so the cooked meat has no room to leave the oven.
            Game.Fill(output, "Stone", 500);
            Game.Fill(input, "RawMeat", 1);
            Game.Fill(input, "Wood", 10);
            Engine.Run(2f);
            var zdo = oven.Zdo;
            // Moving the start time 1000 seconds back forces a large catch-up. The slot must then
            // read cooked meat with a time between 20 and 23, so the jump is capped.
            zdo.Set(ZDOVars.s_startTime, Time.time - 1000f);
            oven.Station.UpdateCooking();
            Assert.Equal("CookedMeat", zdo.GetString(Slot0));
            Assert.InRange(zdo.GetFloat(Slot0), 20f, 23f);
            Engine.Run(80f, 0.5f);
            Assert.Equal("CookedMeat", zdo.GetString(Slot0));
            Assert.True(zdo.GetFloat(Slot0) <= 21f);

            // With the links cleared to an empty pair, ordinary cooking resumes and the same slot
            // turns to coal.
            oven.Send("links", "|");
            Engine.Run(60f, 0.5f);
            Assert.Equal("Coal", zdo.GetString(Slot0));
        }
    }
}
