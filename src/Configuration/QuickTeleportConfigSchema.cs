/*
 * Builds the fixed key sets for the Server and Player configuration scopes and derives three
 * things from them: default values, validation of a submitted configuration, and UI descriptors.
 * Keys are "Group/Label" strings, and Describe splits them on the first slash. Adding a key
 * therefore means updating the key arrays, the default switch, the branches in Validate and
 * HelpFor together. Validate returns null on success and an error message otherwise. Describe
 * expects values and defaults dictionaries that hold every key of the scope, such as a validated
 * configuration and the output of Defaults.
 */
using Odinplus.Shared.ConfigurationUi;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuickTeleport.Configuration
{
    public static class QuickTeleportConfigSchema
    {
        /// <summary>
        /// Server scope: the force switch and the three feature toggles; this order is also the
        /// order in which Describe emits descriptors.
        /// </summary>
        private static readonly string[] ServerKeys = { "General/Force Server Config", "General/Enable Quick Teleport", "Portals/Enable Faster Portals", "Dungeons/Enable Faster Dungeons" };
        /// <summary>
        /// Player scope: the four timing values, the arrival mode and the diagnostics flag.
        /// </summary>
        private static readonly string[] PlayerKeys = { "Portals/Portal Fade Time", "Portals/Portal Load Safety Delay", "Dungeons/Dungeon Fade Time", "Dungeons/Dungeon Load Safety Delay", "Safety/Arrival Safety", "General/Enable Teleport Diagnostics" };

        /// <summary>
        /// The scope match is exact and case-sensitive. Any other string, null included, yields an
        /// empty list, so Validate rejects it and Defaults and Describe return empty results.
        /// </summary>
        public static IReadOnlyList<string> KeysFor(string scope) => scope == "Server" ? ServerKeys : scope == "Player" ? PlayerKeys : Array.Empty<string>();

        public static Dictionary<string, string> Defaults(string scope)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var key in KeysFor(scope))
            {
                // Keys with no explicit case fall to "false", which among the shown keys is only
                // General/Enable Teleport Diagnostics. Numeric defaults are written in invariant
                // form so they pass the parsing in Validate.
                result[key] = key switch
                {
                    "General/Force Server Config" => "On",
                    "General/Enable Quick Teleport" or "Portals/Enable Faster Portals" or "Dungeons/Enable Faster Dungeons" => "true",
                    "Portals/Portal Fade Time" or "Dungeons/Dungeon Fade Time" => "0.2",
                    "Portals/Portal Load Safety Delay" => "0.5",
                    "Dungeons/Dungeon Load Safety Delay" => "0",
                    "Safety/Arrival Safety" => "FullWorld",
                    _ => "false",
                };
            }
            return result;
        }

        /// <summary>
        /// Checks run in order and the first failure wins: scope, then yaml, then the exact key
        /// set, then each value. The yaml argument must be non-null and empty.
        /// </summary>
        public static string Validate(string scope, string yaml, IReadOnlyDictionary<string, string> cfg)
        {
            var keys = KeysFor(scope);
            if (keys.Count == 0) return "Unsupported configuration scope.";
            if (yaml is null || yaml.Length != 0) return "QuickTeleport does not have YAML settings.";
            // The count check and both loops together require the keys to equal the scope's keys
            // exactly. A Player config with five of the six keys fails on count, and one with six
            // keys where one is a Server key fails in the first loop, because a Player key is then
            // missing.
            if (cfg is null || cfg.Count != keys.Count) return "The complete configuration must include only this scope's supported settings.";
            foreach (var key in keys) if (!cfg.ContainsKey(key)) return "The complete configuration must include only this scope's supported settings.";
            foreach (var key in cfg.Keys) if (!keys.Contains(key, StringComparer.Ordinal)) return "The complete configuration must include only this scope's supported settings.";

            foreach (var pair in cfg)
            {
                var value = pair.Value;
                if (pair.Key == "General/Force Server Config")
                {
                    // Only the exact, case-sensitive strings On and Off are accepted.
                    if (value != "On" && value != "Off") return "Invalid value for Force Server Config.";
                }
                else if (pair.Key == "General/Enable Quick Teleport" || pair.Key == "Portals/Enable Faster Portals" || pair.Key == "Dungeons/Enable Faster Dungeons" || pair.Key == "General/Enable Teleport Diagnostics")
                {
                    // bool.TryParse ignores case, so "True" and "false" both pass, but "1" or
                    // "yes" do not.
                    if (!bool.TryParse(value, out _)) return "Invalid boolean value.";
                }
                else if (pair.Key == "Safety/Arrival Safety")
                {
                    if (value != "FullWorld" && value != "TerrainOnly" && value != "Immediate") return "Unsupported Arrival Safety option.";
                }
                else
                {
                    // Every key left over is one of the four timing values. Invariant culture
                    // means "0.5" parses and "0,5" does not. NaN and infinity are rejected
                    // separately because a Float parse accepts their text forms.
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || double.IsNaN(number) || double.IsInfinity(number)) return "Numeric values must be finite invariant-culture numbers.";
                    const double Max = 2d;
                    // The range is inclusive from 0 to 2, the same bounds Describe publishes as
                    // Minimum and Maximum.
                    if (number < 0 || number > Max) return "Value is outside the supported range.";
                }
            }
            return null;
        }

        /// <summary>
        /// Emits one descriptor per scope key, in key order. values and defaults are indexed
        /// directly, so a missing key throws KeyNotFoundException.
        /// </summary>
        public static List<ConfigurationDescriptor> Describe(string scope, IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> defaults)
        {
            var descriptors = new List<ConfigurationDescriptor>();
            foreach (var key in KeysFor(scope))
            {
                // The label is the text after the first slash, so "Portals/Portal Fade Time" gives
                // "Portal Fade Time"; the group below is the text before it.
                var label = key.Substring(key.IndexOf('/') + 1);
                var numeric = key.EndsWith("Fade Time", StringComparison.Ordinal) || key.EndsWith("Safety Delay", StringComparison.Ordinal);
                // Kind is chosen by suffix: the four switches are Toggle and the four timing keys
                // are Number. Everything else, Force Server Config and Arrival Safety, becomes
                // Enum with AllowedValues filled below.
                var toggle = key.EndsWith("Enable Quick Teleport", StringComparison.Ordinal) || key.EndsWith("Enable Faster Portals", StringComparison.Ordinal) || key.EndsWith("Enable Faster Dungeons", StringComparison.Ordinal) || key.EndsWith("Enable Teleport Diagnostics", StringComparison.Ordinal);
                // The diagnostics flag is shown in its own Diagnostics group instead of General.
                var descriptor = new ConfigurationDescriptor
                {
                    StableId = "cfg:" + key, Scope = scope,
                    Group = key == "General/Enable Teleport Diagnostics" ? "Diagnostics" : key.Substring(0, key.IndexOf('/')),
                    Label = label, Help = HelpFor(key), ValueYaml = values[key], DefaultYaml = defaults[key],
                    Kind = toggle ? "Toggle" : numeric ? "Number" : "Enum",
                    Minimum = numeric ? 0d : null, Maximum = numeric ? 2d : null,
                };
                // These enum choices are exactly the strings Validate accepts for the two keys.
                if (key == "General/Force Server Config") descriptor.AllowedValues.AddRange(new[] { "Off", "On" });
                if (key == "Safety/Arrival Safety") descriptor.AllowedValues.AddRange(new[] { "FullWorld", "TerrainOnly", "Immediate" });
                descriptors.Add(descriptor);
            }
            return descriptors;
        }

        /// <summary>
        /// The fallback text serves General/Enable Teleport Diagnostics, the only scope key without
        /// its own case.
        /// </summary>
        private static string HelpFor(string key) => key switch
        {
            "General/Force Server Config" => "When On, the server's gameplay settings are enforced for connected clients.",
            "General/Enable Quick Teleport" => "Master switch for all QuickTeleport behavior.",
            "Portals/Enable Faster Portals" => "Uses the portal profile below. Turn this Off to keep vanilla portal timing.",
            "Portals/Portal Fade Time" => "Seconds used for the portal fade in and fade out.",
            "Portals/Portal Load Safety Delay" => "Extra time to wait after the destination has loaded before revealing a portal.",
            "Dungeons/Enable Faster Dungeons" => "Uses the dungeon profile below. Turn this Off to keep vanilla dungeon timing.",
            "Dungeons/Dungeon Fade Time" => "Seconds used for the dungeon fade in and fade out.",
            "Dungeons/Dungeon Load Safety Delay" => "Extra time to wait after a dungeon has loaded.",
            "Safety/Arrival Safety" => "Choose what must load before arrival: FullWorld, TerrainOnly, or Immediate.",
            _ => "Writes one summary for each completed teleport. Intended for troubleshooting only.",
        };
    }
}
