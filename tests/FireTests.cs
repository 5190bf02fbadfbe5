/*
 * Checks how the plug-in changes fires and fuelled stations in a fresh world. Player-built
 * fireplaces are switched to endless fuel, kept full and never left wet. World fires, excluded
 * prefabs and fires with an excluded fuel stay under the game's rules, and so do all fires when
 * UnlimitedLights is off. Smoke follows LightSmoke, shield generator fuel stays full unless
 * excluded, and windmill output has a lower bound. Private members are reached through
 * AccessTools.
 */
using HarmonyLib;
using StandIns;
using UnityEngine;
using Xunit;

namespace FireKeeper.Tests
{
    public class FireTests
    {
        /// <summary>
        /// Reference to the private m_wet flag, so that a test can make a fire wet.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fireplace, bool> Wet = AccessTools.FieldRefAccess<Fireplace, bool>("m_wet");

        /// <summary>
        /// Fuel as stored in the networked ZDO, not a local field.
        /// </summary>
        private static float Fuel(Component piece) => piece.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);

        /// <summary>
        /// The three flags that mark a fire the plug-in has taken over; all must be set.
        /// </summary>
        private static bool Managed(Fireplace fire) => fire.m_infiniteFuel && fire.m_canTurnOff && fire.m_disableCoverCheck;

        [Fact]
        public void PlayerFireplaceBurnsForeverAndIsNeverWet()
        {
            Game.NewWorld();
            var fire = Game.Place<Fireplace>("fire_pit", 0f, 4f);
            // One frame lets the plug-in take over the new fire.
            Engine.Frame(0.1f);
            Assert.True(Managed(fire));
            Assert.Equal(fire.m_maxFuel, Fuel(fire));
            // After the fire is made wet, a minute of running must clear the flag and leave it
            // burning at full fuel.
            Wet(fire) = true;
            Engine.Run(60f, 0.5f);
            Assert.False(Wet(fire));
            Assert.True(fire.IsBurning());
            Assert.Equal(fire.m_maxFuel, Fuel(fire));
        }

        [Fact]
        public void UnlimitedLights_LeavesWorldExcludedAndFrostFuelledFiresToTheGame()
        {
            Game.NewWorld();
            // A fire not built by the player.
            var world = Game.Place<Fireplace>("fire_pit", 0f, 4f, playerBuilt: false);
            Engine.Frame(0.1f);
            // Excluded by prefab name, then cleared so that it affects only this fire.
            FireKeeperPlugin.ExcludedPrefabs.Value = "fire_pit";
            var excluded = Game.Place<Fireplace>("fire_pit", 3f, 4f);
            Engine.Frame(0.1f);
            FireKeeperPlugin.ExcludedPrefabs.Value = string.Empty;
            // The fuel exclusion "wOOd" also leaves a fire_pit unmanaged, so the match is expected
            // to ignore case.
            FireKeeperPlugin.UnlimitedFuelExclusions.Value = "wOOd";
            var woodFuel = Game.Place<Fireplace>("fire_pit", -3f, 4f);
            Engine.Frame(0.1f);
            FireKeeperPlugin.UnlimitedFuelExclusions.Value = "Frost";
            FireKeeperPlugin.UnlimitedLights.Value = false;
            var off = Game.Place<Fireplace>("fire_pit", 0f, 8f);
            Engine.Run(3f);
            // Each fire must be unmanaged, burn below its starting fuel and go out within a second
            // of being made wet.
            foreach (var fire in new[] { world, excluded, woodFuel, off })
            {
                Assert.False(Managed(fire));
                Assert.True(Fuel(fire) < fire.m_startFuel);
                Wet(fire) = true;
                Engine.Run(1f);
                Assert.False(fire.IsBurning());
            }
        }

        [Fact]
        public void SmokeSwitchFollowsLightSmokeAtOnce()
        {
            Game.NewWorld();
            var fire = Game.Place<Fireplace>("fire_pit", 0f, 4f);
            var oven = Game.Place<CookingStation>("piece_oven", 4f, 4f);
            Engine.Frame(0.1f);
            // Each change to LightSmoke must show on the fire and the oven at once, with no frame
            // in between: both the spawner and the smoke_particles object follow it.
            foreach (var on in new[] { false, true, false })
            {
                FireKeeperPlugin.LightSmoke.Value = on;
                foreach (Component piece in new Component[] { fire, oven })
                {
                    Assert.Equal(on, piece.GetComponentInChildren<SmokeSpawner>(true).enabled);
                    Assert.Equal(on, piece.transform.Find("smoke_particles").gameObject.activeSelf);
                }
            }
        }

        [Fact]
        public void ShieldGeneratorFuelStaysFullUnlessExcluded()
        {
            Game.NewWorld();
            // Delegates to the private GetFuel and SetFuel of the shield generator.
            var getFuel = AccessTools.MethodDelegate<System.Func<ShieldGenerator, float>>(AccessTools.Method(typeof(ShieldGenerator), "GetFuel"));
            var setFuel = AccessTools.MethodDelegate<System.Action<ShieldGenerator, float>>(AccessTools.Method(typeof(ShieldGenerator), "SetFuel"));
            var shield = Game.Place<ShieldGenerator>("piece_shieldgenerator", 0f, 4f);
            // Even after 4 is written straight into the ZDO, GetFuel reads 10.
            shield.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 4f);
            Assert.Equal(10f, getFuel(shield));
            // Setting 2 is ignored, and the ZDO also holds 10.
            setFuel(shield, 2f);
            Assert.Equal(10f, getFuel(shield));
            Assert.Equal(10f, Fuel(shield));

            // With "Bone" in the fuel exclusions, and then with UnlimitedStations off, the values
            // that are set are kept.
            FireKeeperPlugin.UnlimitedFuelExclusions.Value = "Bone";
            setFuel(shield, 2f);
            Assert.Equal(2f, getFuel(shield));
            FireKeeperPlugin.UnlimitedFuelExclusions.Value = "Frost";
            FireKeeperPlugin.UnlimitedStations.Value = false;
            setFuel(shield, 3f);
            Assert.Equal(3f, getFuel(shield));
        }

        [Fact]
        public void WindmillPowerNeverFallsUnderTheFloor()
        {
            Game.NewWorld();
            var mill = Game.Place<Windmill>("windmill", 0f, 6f);
            // A wind of 0.1 gives 0.25, while 0.8 passes through unchanged.
            mill.m_wind = 0.1f;
            Assert.Equal(0.25f, mill.GetPowerOutput());
            mill.m_wind = 0.8f;
            Assert.Equal(0.8f, mill.GetPowerOutput());
        }
    }
}
