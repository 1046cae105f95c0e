// Stand-in for the ServerSync library: a config sync that keeps the local values (no other peer).
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        public ConfigSync(string name) { Name = name; }

        /// <summary>
        /// Nothing here reaches a server: entries only wrap the local config, and the locking entry
        /// never limits who may change values.
        /// </summary>
        public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => new OwnConfigEntryBase { BaseConfig = lockingConfig };
        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry) => new SyncedConfigEntry<T>(configEntry);
    }

    public class OwnConfigEntryBase
    {
        public ConfigEntryBase BaseConfig;
        public bool SynchronizedConfig = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; BaseConfig = sourceConfig; }
        public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }
    }
}
