/*
 * Drives the plugin's settings UI through the test host's describe, read, defaults, validate and
 * commit requests, and checks three things after each one: the JSON answer, the live profile and
 * the config file on disk. It also calls QuickTeleportConfigSchema and AtomicModuleCommit
 * directly, without a host. Most tests load a fresh host in a using scope, so it is disposed even
 * when an assertion fails. The rollback test disposes by hand because it deletes and recreates the
 * config folder.
 */
using Odinplus.Shared.ConfigurationUi;
using QuickTeleport.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace QuickTeleport.Tests
{
    public class ConfigurationUiTests
    {
        /// <summary>
        /// GetProperty throws when the answer has no "ok" member, so calling Ok also checks that
        /// the answer has that shape.
        /// </summary>
        private static bool Ok(JsonElement answer) => answer.GetProperty("ok").GetBoolean();

        /// <summary>
        /// Returns the text of the answer's "error" member. GetProperty throws if the member is
        /// absent, and GetString throws if it is not a string or null.
        /// </summary>
        private static string Error(JsonElement answer) => answer.GetProperty("error").GetString();

        /// <summary>
        /// Copies the map before setting the key, so one read can be reused for several commits.
        /// The indexer adds a key that is absent instead of throwing.
        /// </summary>
        private static Dictionary<string, string> With(Dictionary<string, string> cfg, string key, string value) =>
            new Dictionary<string, string>(cfg) { [key] = value };

        [Fact]
        public void ADescribedScopeIsCommittedToTheSettingsAndTheFile()
        {
            using var host = TestHost.Load();
            // The describe answer nests the version, the descriptors and the candidate values
            // under "view".
            var view = host.Ui("describe", "Player").GetProperty("view");
            Assert.Equal("2.0.9", view.GetProperty("version").GetString());
            Assert.Equal(6, view.GetProperty("descriptors").GetArrayLength());

            // The candidate's cfg map is keyed "Section/Key" and holds every setting of the scope.
            // Validate refuses incomplete maps, so commits send back the whole map with one value
            // changed.
            var cfg = view.GetProperty("candidate").GetProperty("cfg").Deserialize<Dictionary<string, string>>();
            Assert.True(Ok(host.Ui("commit", "Player", With(cfg, "Portals/Portal Fade Time", "0.7"))));
            // GetProfile(true) is expected to reflect the Portals values, so the commit must reach
            // the live settings and not only the file.
            Assert.Equal(0.7f, QuickTeleportPlugin.GetProfile(true).FadeTime);
            Assert.Contains("Portal Fade Time = 0.7", File.ReadAllText(TestHost.ConfigFile));
        }

        [Fact]
        public void CommitsAreRefusedWithNothingChanged()
        {
            using var host = TestHost.Load();
            // Snapshots the file so the end of the test can prove that no refused request wrote to
            // it.
            var before = File.ReadAllText(TestHost.ConfigFile);
            var player = host.Ui("read", "Player").Cfg();

            // 3 is above the Portal Fade Time maximum of 2 that the schema describes.
            var invalid = host.Ui("commit", "Player", With(player, "Portals/Portal Fade Time", "3"));
            Assert.Equal("Value is outside the supported range.", Error(invalid));

            // The Server scope can still be read without authorization, but a commit of it is
            // refused.
            var server = host.Ui("read", "Server", authorized: false).Cfg();
            Assert.Contains("authorized", Error(host.Ui("commit", "Server", server, authorized: false)));
            // Reads are tracked per caller: the default caller's read of Player does not let
            // "another UI" commit.
            Assert.Contains("Read the Player settings", Error(host.Ui("commit", "Player", player, caller: "another UI")));

            // A new game session forgets what was read.
            new ZNet();
            // ZNet's constructor replaces ZNet.instance. A frame runs before the commit, and the
            // test expects the earlier read to no longer count.
            host.RunFrame();
            Assert.False(Ok(host.Ui("commit", "Player", player)));

            // Request text that is not JSON yields an answer with ok false, parsed here from the
            // returned string, rather than an exception.
            Assert.False(Ok(JsonDocument.Parse(host.Plugin.HandleUiConfigRequestV1("not json")).RootElement));
            Assert.Contains("Unknown operation", Error(host.Ui("erase", "Player")));
            // After every refusal above, the profile still holds the 0.2 default and the file text
            // is unchanged.
            Assert.Equal(0.2f, QuickTeleportPlugin.GetProfile(true).FadeTime);
            Assert.Equal(before, File.ReadAllText(TestHost.ConfigFile));
        }

        [Fact]
        public void AFileEditedSinceTheReadRefusesTheCommit()
        {
            using var host = TestHost.Load();
            var player = host.Ui("read", "Player").Cfg();
            // Only Dungeon Fade Time is edited on disk, yet the Portal commit is refused. The
            // check therefore covers the whole file, not only the committed key.
            var edited = File.ReadAllText(TestHost.ConfigFile).Replace("Dungeon Fade Time = 0.2", "Dungeon Fade Time = 1");
            File.WriteAllText(TestHost.ConfigFile, edited);

            var answer = host.Ui("commit", "Player", With(player, "Portals/Portal Fade Time", "0.7"));
            Assert.Contains("changed on disk", Error(answer));
            // The outside edit is kept: the refused commit neither overwrites nor restores the
            // file.
            Assert.Equal(edited, File.ReadAllText(TestHost.ConfigFile));
            Assert.Equal(0.2f, QuickTeleportPlugin.GetProfile(true).FadeTime);
        }

        [Fact]
        public void AFailedSaveRestoresTheValuesAndTheFile()
        {
            // A scratch file in the config folder lets AtomicModuleCommit run without a plugin.
            var path = Path.Combine(TestHost.ConfigFolder, "atomic.cfg");
            File.WriteAllText(path, "value = old");
            var value = "old";
            string rollbackFailure = null;

            // The test passes, in order: a step that sets the new value, a save step that leaves a
            // half-written file and throws, an empty step, a step that puts the old value back, a
            // rollback-failure callback and the file's earlier text. The IOException is expected
            // to reach the caller.
            Assert.Throws<IOException>(() => AtomicModuleCommit.ExecuteCfg(path,
                () => value = "new",
                () =>
                {
                    // Writes a truncated file before failing, so the file must be rewritten from
                    // the given text and not merely left alone.
                    File.WriteAllText(path, "value = ");
                    throw new IOException("The disk is full.");
                },
                () => { },
                () => value = "old",
                message => rollbackFailure = message,
                "value = old"));

            Assert.Equal("old", value);
            Assert.Equal("value = old", File.ReadAllText(path));
            // A rollback that succeeds does not call the failure callback.
            Assert.Null(rollbackFailure);

            var restored = 0;
            // The first restorer throws, yet the second still runs (restored becomes 1). The
            // failure comes out afterwards as an AggregateException.
            Assert.Throws<AggregateException>(() => AtomicModuleCommit.RestoreAll(new Action[] { () => throw new InvalidOperationException(), () => restored++ }));
            Assert.Equal(1, restored);
        }

        [Fact]
        public void AFailedRollbackBlocksFurtherSaving()
        {
            // No using here: Dispose is called once inside the try and again in finally, so a
            // second Dispose is expected to be harmless.
            var host = TestHost.Load();
            try
            {
                var player = With(host.Ui("read", "Player").Cfg(), "Portals/Portal Fade Time", "0.7");
                // Without its folder the file can be neither saved nor put back as it was (missing).
                Directory.Delete(TestHost.ConfigFolder, true);
                // Deleting the folder also removed the file, so this fresh read keeps the commit
                // from being refused as "changed on disk" and lets it reach the failing save.
                host.Ui("read", "Player");

                // The save cannot succeed and the missing file cannot be put back, so the commit
                // fails and the profile keeps 0.2.
                Assert.False(Ok(host.Ui("commit", "Player", player)));
                Assert.Equal(0.2f, QuickTeleportPlugin.GetProfile(true).FadeTime);
                // With the folder back, saving could succeed again, yet validate and commit both
                // answer "blocked". The failed rollback therefore latches.
                Directory.CreateDirectory(TestHost.ConfigFolder);
                Assert.Contains("blocked", Error(host.Ui("validate", "Player", player)));
                Assert.Contains("blocked", Error(host.Ui("commit", "Player", player)));
                host.Dispose();
                // Unload normally writes the file (see PluginTests), but a blocked plugin does
                // not.
                Assert.False(File.Exists(TestHost.ConfigFile));
            }
            finally
            {
                host.Dispose();
                // _uiFaulted is static and would block saving for every later test in the process,
                // so it is cleared by reflection and the folder is recreated.
                typeof(QuickTeleportPlugin).GetField("_uiFaulted", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
                Directory.CreateDirectory(TestHost.ConfigFolder);
            }
        }

        [Fact]
        public void TheDefaultsAreTheSchemasForBothScopes()
        {
            using var host = TestHost.Load();
            // The UI's defaults answer must equal the schema's Defaults exactly, key for key, for
            // each scope.
            foreach (var scope in new[] { "Server", "Player" })
                Assert.Equal(QuickTeleportConfigSchema.Defaults(scope), host.Ui("defaults", scope).Cfg());
        }

        [Fact]
        public void TheSchemaValidatesCompleteScopesOfKnownValues()
        {
            var player = QuickTeleportConfigSchema.Defaults("Player");
            var server = QuickTeleportConfigSchema.Defaults("Server");
            // The second argument is YAML text: empty is accepted, and any YAML is refused below
            // because the plugin has none.
            Assert.Null(QuickTeleportConfigSchema.Validate("Player", "", player));
            // The range is inclusive, so 2 passes while 2.01 fails. A boolean with surrounding
            // spaces is accepted.
            Assert.Null(QuickTeleportConfigSchema.Validate("Player", "", With(player, "Portals/Portal Fade Time", "2")));
            Assert.Null(QuickTeleportConfigSchema.Validate("Player", "", With(player, "General/Enable Teleport Diagnostics", " True ")));
            Assert.Equal("Unsupported configuration scope.", QuickTeleportConfigSchema.Validate("World", "", player));
            Assert.Equal("QuickTeleport does not have YAML settings.", QuickTeleportConfigSchema.Validate("Player", "a: 1", player));

            var incomplete = "The complete configuration must include only this scope's supported settings.";
            // Dropping one key fails, and so does sending the Player map for Server: the keys must
            // be exactly the scope's own.
            Assert.Equal(incomplete, QuickTeleportConfigSchema.Validate("Player", "", player.Skip(1).ToDictionary(pair => pair.Key, pair => pair.Value)));
            Assert.Equal(incomplete, QuickTeleportConfigSchema.Validate("Server", "", player));

            Assert.Equal("Value is outside the supported range.", QuickTeleportConfigSchema.Validate("Player", "", With(player, "Portals/Portal Fade Time", "2.01")));
            // "0,5" fails because numbers are parsed with the invariant culture, where the comma
            // is not a decimal separator.
            Assert.Equal("Numeric values must be finite invariant-culture numbers.", QuickTeleportConfigSchema.Validate("Player", "", With(player, "Dungeons/Dungeon Load Safety Delay", "0,5")));
            Assert.Equal("Unsupported Arrival Safety option.", QuickTeleportConfigSchema.Validate("Player", "", With(player, "Safety/Arrival Safety", "Fast")));
            Assert.Equal("Invalid boolean value.", QuickTeleportConfigSchema.Validate("Server", "", With(server, "Portals/Enable Faster Portals", "yes")));
            // Force Server Config is an enum whose allowed values are "Off" and "On", so lowercase
            // "on" gets its own message.
            Assert.Equal("Invalid value for Force Server Config.", QuickTeleportConfigSchema.Validate("Server", "", With(server, "General/Force Server Config", "on")));
        }

        [Fact]
        public void TheSchemaDescribesEachSettingsKind()
        {
            // Descriptors are keyed by Label for lookup. Describe takes the scope and two value
            // maps, here both the defaults.
            var player = QuickTeleportConfigSchema.Describe("Player", QuickTeleportConfigSchema.Defaults("Player"), QuickTeleportConfigSchema.Defaults("Player"))
                .ToDictionary(descriptor => descriptor.Label);
            var fade = player["Portal Fade Time"];
            // StableId is "cfg:" followed by the Section/Key. The bounds 0 and 2 match those that
            // Validate enforces.
            Assert.Equal(("cfg:Portals/Portal Fade Time", "Portals", "Number", 0d, 2d), (fade.StableId, fade.Group, fade.Kind, fade.Minimum, fade.Maximum));
            // The descriptor's group need not be the file's section: this setting sits in General
            // but is grouped under Diagnostics.
            Assert.Equal(("Diagnostics", "Toggle"), (player["Enable Teleport Diagnostics"].Group, player["Enable Teleport Diagnostics"].Kind));
            Assert.Equal(new[] { "FullWorld", "TerrainOnly", "Immediate" }, player["Arrival Safety"].AllowedValues);

            var force = QuickTeleportConfigSchema.Describe("Server", QuickTeleportConfigSchema.Defaults("Server"), QuickTeleportConfigSchema.Defaults("Server"))[0];
            // An enum has no Minimum, and ValueYaml carries the value from the given maps, here
            // the default "On".
            Assert.Equal(("Enum", null, "On"), (force.Kind, force.Minimum, force.ValueYaml));
            Assert.Equal(new[] { "Off", "On" }, force.AllowedValues);
            // An unknown scope yields an empty list rather than an error, even when values are
            // supplied.
            Assert.Empty(QuickTeleportConfigSchema.Describe("World", player.ToDictionary(pair => pair.Key, pair => ""), new Dictionary<string, string>()));
        }
    }
}
