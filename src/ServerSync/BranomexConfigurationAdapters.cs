/*
 * Adapters over BepInEx config entries and a custom synced value that let calling code assign a
 * local value through a single call. When the local side owns the value, the call writes to the
 * live value; otherwise it stores the value in LocalBaseValue. The two generic types decide
 * ownership differently, as noted below.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    internal abstract class OwnConfigEntryBase
    {
        /// <summary>
        /// SyncedConfigEntry.AssignLocalValue reads null here as the local side owning the entry.
        /// When it is non-null, each new local assignment replaces this stored value and the live
        /// entry is left untouched.
        /// </summary>
        public object LocalBaseValue;
        public abstract ConfigEntryBase BaseConfig { get; }

        public bool SynchronizedConfig = true;
    }

    [PublicAPI]
    internal class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            this.SourceConfig = sourceConfig;
        }

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public T Value
        {
            get => this.SourceConfig.Value;
            set => this.SourceConfig.Value = value;
        }

        public void AssignLocalValue(T value)
        {
            // Ownership is inferred from LocalBaseValue alone, so any instance whose
            // LocalBaseValue is still null writes to the entry directly.
            bool isServer = this.LocalBaseValue == null;
            if (isServer)
            {
                this.Value = value;
            }
            else
            {
                this.LocalBaseValue = value;
            }
        }
    }

    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            get => (T)this.BoxedValue;
            set => this.BoxedValue = value;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority)
        {
            this.Value = value;
        }

        public void AssignLocalValue(T value)
        {
            // Unlike SyncedConfigEntry, ownership here comes from the inherited localIsOwner flag,
            // not from whether LocalBaseValue is null.
            bool isServer = this.localIsOwner;
            if (isServer)
            {
                this.Value = value;
            }
            else
            {
                this.LocalBaseValue = value;
            }
        }
    }

    internal class ConfigurationManagerAttributes
    {
        /// <summary>
        /// UsedImplicitly marks the field as read by reflection, so analyzers do not flag it as
        /// unused.
        /// </summary>
        [UsedImplicitly] public bool? ReadOnly = false;
    }
}
