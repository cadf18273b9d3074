/*
 * Loads the plugin through TestHost and checks its lifecycle. The checks cover the config file
 * written on load, the save and unpatch on unload, the error logged for incompatible mods, reloads
 * after the file is edited on disk, and the ServerSync registrations.
 */
using QuickTeleport.Configuration;
using ServerSync;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace QuickTeleport.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadWritesTheTenSettingsKeepingTheFilesValuesWithinRange()
        {
            // The starting file holds one value in range (0.7) and one above the maximum of 2 (5).
            // The first is kept and the second is written back as 2.
            using (TestHost.Load("[Portals]\nPortal Fade Time = 0.7\n\n[Dungeons]\nDungeon Fade Time = 5\n"))
            {
                // Strips the section from each schema key: "Portals/Portal Fade Time" becomes
                // "Portal Fade Time". ToDictionary would throw if two sections shared a key name.
                var expected = QuickTeleportConfigSchema.Defaults("Server").Concat(QuickTeleportConfigSchema.Defaults("Player"))
                    .ToDictionary(pair => pair.Key.Substring(pair.Key.IndexOf('/') + 1), pair => pair.Value);
                expected["Portal Fade Time"] = "0.7";
                expected["Dungeon Fade Time"] = "2";
                // Only lines containing " = " are taken as settings. Comparing the whole
                // dictionary proves that exactly these ten settings are written, and no others.
                var written = File.ReadAllLines(TestHost.ConfigFile).Where(line => line.Contains(" = "))
                    .Select(line => line.Split(" = ")).ToDictionary(pair => pair[0], pair => pair[1]);
                Assert.Equal(expected, written);
            }
        }

        [Fact]
        public void UnloadUnpatchesAndSavesTheFile()
        {
            var host = TestHost.Load();
            File.Delete(TestHost.ConfigFile);
            // The file was deleted just before unload, so its existence afterwards shows that
            // unload saves.
            host.Dispose();

            Assert.True(File.Exists(TestHost.ConfigFile));
            // A teleport taking longer than 8 seconds, the game's distant-teleport move time,
            // shows that the plugin's patches are gone after unload.
            Assert.True(host.Teleport("portal 1000 0") > 8f);
        }

        [Fact]
        public void StartNamesEachLoadedIncompatibleMod()
        {
            using var capture = new ConsoleCapture();
            // Two mods are loaded beside the plugin. The log must name only the first.
            using (TestHost.Load(null, "othermodder.FastTeleport", "someone.Compatible"))
            {
            }

            var log = capture.ToString();
            Assert.Contains("[Error  :QuickTeleport] Incompatible mod detected: othermodder.FastTeleport (1.0.0), GUID: othermodder.FastTeleport.", log);
            Assert.DoesNotContain("someone.Compatible", log);
        }

        [Fact]
        public void AnEditedFileIsReloadedAndABrokenOneKeepsTheValues()
        {
            using var capture = new ConsoleCapture();
            using var host = TestHost.Load();
            File.WriteAllText(TestHost.ConfigFile, File.ReadAllText(TestHost.ConfigFile).Replace("Portal Fade Time = 0.2", "Portal Fade Time = 0.9"));
            // Runs frames until the edited value 0.9 appears in the profile, so the reload happens
            // on a frame and not at once.
            host.FramesUntil(() => QuickTeleportPlugin.GetProfile(true).FadeTime == 0.9f);

            // A line without "=" makes the file unreadable. Afterwards the profile keeps 0.9 from
            // the last good reload and the 0.5 default delay.
            File.AppendAllText(TestHost.ConfigFile, "Portal Load Safety Delay 1\n");
            host.FramesUntil(() => capture.ToString().Contains("[Error  :QuickTeleport] Could not reload norvedex.QuickTeleport.cfg."));
            Assert.Equal(0.9f, QuickTeleportPlugin.GetProfile(true).FadeTime);
            Assert.Equal(0.5f, QuickTeleportPlugin.GetProfile(true).LoadSafetyDelay);
        }

        [Fact]
        public void ServerSettingsAreRegisteredWithServerSync()
        {
            using var host = TestHost.Load();
            // ConfigSync is a private static field, so it is read by reflection.
            var sync = (ConfigSync)typeof(QuickTeleportPlugin).GetField("ConfigSync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

            var synced = sync.ConfigEntries.Select(entry => entry.BaseConfig.Definition.Section + "/" + entry.BaseConfig.Definition.Key);
            // The synced keys must match the schema's Server keys exactly, in any order.
            Assert.Equal(QuickTeleportConfigSchema.KeysFor("Server").OrderBy(key => key), synced.OrderBy(key => key));
            Assert.All(sync.ConfigEntries, entry => Assert.True(entry.SynchronizedConfig && entry.BaseConfig.ConfigFile == host.Plugin.Config));
            Assert.Equal("Force Server Config", sync.LockingConfigEntry.Definition.Key);
            Assert.Same(host.Plugin.Config, sync.LockingConfigEntry.ConfigFile);
            // The minimum required version must equal the version that the UI's describe answer
            // reports.
            Assert.Equal("2.0.9", sync.MinimumRequiredVersion);
        }
    }
}
