/*
 * Each test loads the plugin through the example host, issues teleport commands and asserts the
 * seconds each takes to arrive, with more than 8 s standing for the game's normal timing. Settings
 * are changed through the configuration UI request (read, then commit), and 60 frames run before
 * the next teleport. The tests cannot run in parallel because the plugin's settings, patches and
 * teleport tracker are process-wide.
 */
using Xunit;

namespace QuickTeleport.Tests
{
    public class TeleportTests
    {
        /// <summary>
        /// Turns on teleport diagnostics so the plugin logs the lines the last two tests look for.
        /// </summary>
        private const string Diagnostics = "[General]\nEnable Teleport Diagnostics = true\n";

        [Fact]
        public void APortalTeleportIsFasterAndAnnouncesTheArrival()
        {
            using var host = TestHost.Load();
            // Besides timing, arrival must move the player's ZDO and the network reference
            // position to the destination x.
            Assert.InRange(host.Teleport("portal 1000 0").Value, 0.2f, 2f);
            Assert.Equal(1000f, host.Player.m_nview.GetZDO().GetPosition().x);
            Assert.Equal(1000f, ZNet.instance.m_referencePosition.x);
            Assert.Equal(2f, ZNet.instance.m_periodicSendTimer);

            // Commit returns a JSON answer whose "ok" flag must be true for the change to count.
            Assert.True(host.Change("Server", "Portals/Enable Faster Portals", "false").GetProperty("ok").GetBoolean());
            host.RunFrames(60);
            // With faster portals off, a portal falls back to the game's normal timing.
            Assert.True(host.Teleport("portal 0 0") > 8f);
        }

        [Fact]
        public void ADungeonTeleportIsFaster()
        {
            using var host = TestHost.Load();
            Assert.InRange(host.Teleport("dungeon 1000 0").Value, 0.2f, 0.5f);

            Assert.True(host.Change("Server", "Dungeons/Enable Faster Dungeons", "false").GetProperty("ok").GetBoolean());
            host.RunFrames(60);
            Assert.True(host.Teleport("dungeon 0 0") > 2f);
        }

        [Fact]
        public void ArrivalSafetyWaitsForWhatItNames()
        {
            using var host = TestHost.Load();
            // Each call goes to a fresh x, so no teleport lands where an earlier one did.
            float Teleport(string safety, string command)
            {
                host.Change("Player", "Safety/Arrival Safety", safety);
                host.RunFrames(60);
                return host.Teleport(command).Value;
            }

            var immediate = Teleport("Immediate", "portal 1000 0");
            var terrainOnly = Teleport("TerrainOnly", "portal 2000 0");
            var fullWorld = Teleport("FullWorld", "portal 3000 0");
            // The waits should order Immediate, then TerrainOnly, then FullWorld, each gap beyond
            // a minimum.
            Assert.True(immediate < 0.3f);
            Assert.True(terrainOnly > immediate + 0.5f);
            // The destination's objects arrive over the 0.5 s after its zone, and each restarts the delay.
            Assert.True(fullWorld > terrainOnly + 0.4f);
        }

        [Fact]
        public void TheFadeTakesTheProfilesTimeDuringAndJustAfterTheTeleport()
        {
            // The profile's fade is 0.4 s, while the HUD's fade is 1 s outside a teleport.
            using var host = TestHost.Load("[Portals]\nPortal Fade Time = 0.4\n");
            Assert.Equal(1f, Hud.instance.GetFadeDuration(host.Player));
            host.Begin("portal 1000 0");
            host.RunFrames(3);
            Assert.Equal(0.4f, Hud.instance.GetFadeDuration(host.Player));

            host.RunUntilArrived();
            Assert.Equal(0.4f, Hud.instance.GetFadeDuration(host.Player));
            // Thirty frames after arrival, the loading screen is hidden and the HUD's fade is back
            // to 1 s.
            host.RunFrames(30);
            Assert.Equal(0f, Hud.instance.m_loadingScreen.alpha);
            Assert.Equal(1f, Hud.instance.GetFadeDuration(host.Player));
        }

        [Fact]
        public void TurningTheModOffHandsATeleportUnderWayBack()
        {
            using var host = TestHost.Load();
            host.Begin("portal 1000 0");
            host.RunFrames(3);
            Assert.True(host.Change("Server", "General/Enable Quick Teleport", "false").GetProperty("ok").GetBoolean());
            // Switching the mod off mid-teleport leaves the remaining wait to the game, past 8 s.
            Assert.True(host.RunUntilArrived() > 8f);
        }

        [Theory]
        [InlineData("goto 1000 0", "console goto")]
        [InlineData("map 1000 0", "map debug")]
        [InlineData("rpc 1000 0", "RPC_TeleportTo")]
        public void ExcludedTeleportsKeepTheGamesTimingAndSayWhy(string command, string reason)
        {
            // The capture starts before the host loads, so everything the plugin logs from loading
            // onward is collected.
            using var capture = new ConsoleCapture();
            using var host = TestHost.Load(Diagnostics);
            Assert.True(host.Teleport(command) > 8f);
            Assert.Contains($"[Info   :QuickTeleport] QuickTeleport left a {reason} teleport to Valheim's normal timing.", capture.ToString());
        }

        [Fact]
        public void DiagnosticsSummarizeEachTeleport()
        {
            using var capture = new ConsoleCapture();
            using var host = TestHost.Load(Diagnostics);
            host.Teleport("portal 1000 0");
            // Timings vary between runs, so the pattern accepts any milliseconds but fixes the
            // safety mode, the delay and the change counts.
            Assert.Matches(@"QuickTeleport portal completed after 1\.\d{3}s; safety=FullWorld, delay=0\.500s, first-ready=0\.\d{3}s, stable-from=0\.\d{3}s, membership-changes=3, revision-changes=3, readiness-losses=0\.",
                capture.ToString());
        }
    }
}
