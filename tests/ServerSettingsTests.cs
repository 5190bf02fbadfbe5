/*
 * Checks how server-side settings reach a client over routed RPC and override local values while
 * connected. Each test starts a fresh world with Game.NewWorld, advances time with Engine.Run and
 * injects calls with ZRoutedRpc.instance.Deliver. It then inspects sent calls, HUD messages, the
 * log and smelter capacity. A payload is a version line followed by "Section|Key=Value" lines.
 */
using System.Linq;
using StandIns;
using UnityEngine;
using Xunit;

namespace FireKeeper.Tests
{
    public class ServerSettingsTests
    {
        /// <summary>
        /// Sender and target ids, used both to deliver calls and to match entries in m_sent.
        /// </summary>
        private const long Server = 1L, Client = 77L;

        /// <summary>
        /// Builds a server world, simulates one client request and returns the reply's text. Single
        /// fails unless exactly one call targets Client.
        /// </summary>
        private static string ServerPayload(int metal)
        {
            Game.NewWorld(server: true);
            FireKeeperPlugin.MetalCapacity.Value = metal;
            ZRoutedRpc.instance.Deliver(Client, "FireKeeper_Request");
            var answer = ZRoutedRpc.instance.m_sent.Single(c => c.target == Client);
            Assert.Equal("FireKeeper_Config", answer.method);
            return (string)answer.args[0];
        }

        [Fact]
        public void ServerValuesReachTheClientAndOverrideWhileConnected()
        {
            var payload = ServerPayload(5);
            Assert.StartsWith("1.0.0\n", payload);
            Assert.Contains("Server - Capacity|MetalStations=5\n", payload);
            // Only the "Server - " sections are sent. Local-only sections such as General stay out
            // of the payload.
            Assert.DoesNotContain("General|", payload);

            Game.NewWorld(server: false);
            Assert.Contains(ZRoutedRpc.instance.m_sent, c => c.target == Server && c.method == "FireKeeper_Request");
            var smelter = Game.Place<Smelter>("smelter", 0f, 5f);
            // A config coming from a non-server sender is ignored, so capacity keeps the local
            // value 2.
            ZRoutedRpc.instance.Deliver(Client, "FireKeeper_Config", payload);
            Assert.Equal(2, Settings.MetalCapacity);
            ZRoutedRpc.instance.Deliver(Server, "FireKeeper_Config", payload);
            Engine.Run(1.5f);
            // Capacity 5 from the server gives 50 ore, against 20 for the local 2. This suggests
            // ten per station.
            Assert.Equal(50, smelter.m_maxOre);
            // The override lives in Settings and leaves the local config entry unchanged.
            Assert.Equal(2, FireKeeperPlugin.MetalCapacity.Value);

            // A new world drops the override, so the smelter is back to 20.
            Game.NewWorld(server: false);
            smelter = Game.Place<Smelter>("smelter", 0f, 5f);
            Engine.Run(1.5f);
            Assert.Equal(20, smelter.m_maxOre);
        }

        [Fact]
        public void NoAnswerWarnsOnceAndOtherVersionShowsBoth()
        {
            Game.NewWorld(server: false);
            var before = Game.Log.Length;
            // Nothing is shown after 14 seconds. After 34 seconds exactly one log line and one
            // top-left notice appear.
            Engine.Run(14f);
            Assert.DoesNotContain(Game.Messages, m => m.Contains("FireKeeper"));
            Engine.Run(20f);
            Assert.Single(Game.Log.Substring(before).Split('\n'), l => l.Contains("Le serveur n'a pas répondu"));
            Assert.Single(MessageHud.instance.m_shown, m => m.type == MessageHud.MessageType.TopLeft && m.text == Lang.Get("server_no_mod"));

            ZRoutedRpc.instance.Deliver(Server, "FireKeeper_Config", "0.9.0\nServer - Capacity|MetalStations=3\n");
            Assert.Contains(MessageHud.instance.m_shown, m => m.type == MessageHud.MessageType.Center && m.text == string.Format(Lang.Get("version_mismatch"), "0.9.0", "1.0.0"));
        }

        [Fact]
        public void RunTimeChangeTakesEffectAtOnce()
        {
            Game.NewWorld();
            var smelter = Game.Place<Smelter>("smelter", 0f, 5f);
            Engine.Run(1.5f);
            Assert.Equal(20, smelter.m_maxOre);
            FireKeeperPlugin.MetalCapacity.Value = 3;
            FireKeeperPlugin.ExcludedPrefabs.Value = "smelter";
            Engine.Run(1f);
            Assert.Equal(30, smelter.m_maxOre);
            Assert.True(Settings.IsExcluded("Smelter"));
        }

        [Fact]
        public void ApplyServer_SkipsBadLinesAndKeepsLocalValueWhenUnconvertible()
        {
            Game.NewWorld();
            // Lines without a bar or section are skipped. "lots" fails to convert and keeps 2,
            // while Enabled=false applies. The bad multiplier list leaves level 1 at 1.5.
            Settings.ApplyServer("no bar here\n|Capacity=3\nServer - Capacity|MetalStations=lots\nServer - Boost|Enabled=false\nServer - Boost|Multipliers=a=b\nUnknown|Key=1\n");
            Assert.Equal(2, Settings.MetalCapacity);
            Assert.False(Settings.BoostEnabled);
            Assert.Equal(1.5f, Settings.BoostMultiplier(1));
            // An empty payload restores the local values.
            Settings.ApplyServer(string.Empty);
            Assert.True(Settings.BoostEnabled);
        }

        [Fact]
        public void BoostMultipliers_ParseSkipsBadPartsAndFallsBack()
        {
            Game.NewWorld();
            FireKeeperPlugin.BoostMultipliers.Value = " 4, x, -1, 0 ,5";
            // The entries x, -1 and 0 are dropped, so 4 and 5 fill levels 1 and 2. Level 0 gives
            // 1, levels 3 and 4 give 2.5 and 3, and level 7 gives 3.
            Assert.Equal(new[] { 1f, 4f, 5f, 2.5f, 3f, 3f }, new[] { 0, 1, 2, 3, 4, 7 }.Select(Settings.BoostMultiplier));
        }
    }
}
