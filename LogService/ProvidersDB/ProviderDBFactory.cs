/*
 * Chooses the storage provider from configuration and keeps it for reuse, so the first call
 * decides the provider for the life of the factory.
 */
using ConfigManager;
using LogService.Interfaces;
using SharedModels.Interfaces;
using System;

namespace LogService.ProvidersDB
{
    internal class ProviderDBFactory : IProviderDBFactory
    {
        private ConfigInstance _config;
        private ILogDBProvider _logDBProvider;
        private IEventLogProvider _eventLogProvider;

        public ProviderDBFactory(ConfigInstance config, IEventLogProvider eventLogProvider)
        {
            _config = config;
            _eventLogProvider = eventLogProvider;
        }

        /// <summary>
        /// Cached provider
        /// </summary>
        /// <returns></returns>
        public ILogDBProvider Create()
        {
            if (_logDBProvider != null)
            {
                return _logDBProvider;
            }

            // Matching ignores case and surrounding spaces, so " JsonFile " selects the JSON file;
            // any other value, including a missing one, selects SQLite.
            if (_config.LogDBType?.Trim().ToUpper() == "JSONFILE")
            {
                _logDBProvider = new JSONFileLogDBProvider(_config.LogDBConnectionString, _config.LogSize, _eventLogProvider);
            }
            else
            {
                _logDBProvider = new SQLiteLogDBProvider(_config.LogDBConnectionString, _config.LogSize, _eventLogProvider);
            }

            return _logDBProvider;
        }
    }
}
