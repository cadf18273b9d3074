// Stand-in for ServerSync, the library that syncs settings with the game server, which cannot be had
// here. It plays the server's side and keeps and logs the registrations; nothing is sent. Compiled
// into the plugin beside src/ServerSync/BranomexConfigurationAdapters.cs.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;

namespace ServerSync
{
    internal sealed class ConfigSync
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");
        private readonly Dictionary<ConfigDefinition, OwnConfigEntryBase> _configEntries = new Dictionary<ConfigDefinition, OwnConfigEntryBase>();

        public ConfigSync(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }

        /// <summary>
        /// One registration for each setting; a later one for the same setting replaces it.
        /// </summary>
        public IReadOnlyCollection<OwnConfigEntryBase> ConfigEntries => _configEntries.Values;

        /// <summary>
        /// While this entry is On, synced entries take the server's values.
        /// </summary>
        public ConfigEntryBase LockingConfigEntry { get; private set; }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var syncedEntry = new SyncedConfigEntry<T>(configEntry);
            _configEntries[configEntry.Definition] = syncedEntry;
            Log.LogInfo(Name + " syncs " + configEntry.Definition.Section + "/" + configEntry.Definition.Key + " from the server.");
            return syncedEntry;
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            LockingConfigEntry = lockingConfig;
            Log.LogInfo(Name + " enforces the server's values while " + lockingConfig.Definition.Key + " is On.");
        }
    }

    internal abstract class CustomSyncedValueBase
    {
        /// <summary>
        /// On the server's side the local peer owns every value.
        /// </summary>
        protected readonly bool localIsOwner = true;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
        }

        public object BoxedValue { get; set; }
        public object LocalBaseValue { get; set; }
    }
}
