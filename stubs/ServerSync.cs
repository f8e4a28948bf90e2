// Small working replacement for ServerSync, a library that no registry serves: a mod's sync
// identity (name and versions) and the config entry that locks its synced settings.
using System;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        private ConfigEntryBase _lockingConfig;

        /// <summary>
        /// The name is dropped in this stub, while ServerSync keeps it as the identity of the sync.
        /// </summary>
        public ConfigSync(string name) { }

        // Enquanto a entrada for verdadeira, o servidor trava as configurações sincronizadas.
        public bool IsLocked => _lockingConfig != null && Convert.ToBoolean(_lockingConfig.BoxedValue);

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            _lockingConfig = lockingConfig;
        }
    }
}
