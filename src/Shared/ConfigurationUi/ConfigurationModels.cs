using System;
using System.Collections.Generic;

namespace Odinplus.Shared.ConfigurationUi
{
    /// <summary>
    /// A module's complete settings for one scope. Cfg keys are "Section/Key".
    /// </summary>
    public sealed class ModuleConfigurationCandidate
    {
        public string Yaml { get; set; } = string.Empty;
        public Dictionary<string, string> Cfg { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// What a configuration UI shows for one scope: the current values and how to edit each.
    /// </summary>
    public sealed class ModuleConfigurationView
    {
        public string Version { get; set; } = string.Empty;
        public ModuleConfigurationCandidate Candidate { get; set; } = new ModuleConfigurationCandidate();
        public List<ConfigurationDescriptor> Descriptors { get; } = new List<ConfigurationDescriptor>();
    }

    /// <summary>
    /// One setting as a UI edits it. Kind is "Toggle", "Number" or "Enum".
    /// </summary>
    public sealed class ConfigurationDescriptor
    {
        public string StableId { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Help { get; set; } = string.Empty;
        public string ValueYaml { get; set; } = string.Empty;
        public string DefaultYaml { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public List<string> AllowedValues { get; } = new List<string>();
    }
}
