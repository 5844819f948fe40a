/*
 * Loads the shared configuration once, in the static constructor on first use, from the JSON file
 * at ConfigHelper's path. When the file does not exist Config stays null, which AddDbLog and
 * CmdLetLogManager check before logging. The DB path resolver is always created.
 */
using ConfigManager;
using LogCmdlet.API.Interfaces;
using Newtonsoft.Json;
using SharedModels.Helpers;
using System.IO;

namespace LogCmdlet.Helpers
{
    public static class LogHelper
    {
        static LogHelper()
        {
            var configPath = ConfigHelper.GetPath();
            if (File.Exists(configPath))
            {
                _config = JsonConvert.DeserializeObject<ConfigInstance>(File.ReadAllText(configPath));
            }
            _dBPathResolver = new LogDBPathResolver();
        }

        private static ConfigInstance _config;
        private static ILogDBPathResolver _dBPathResolver;

        public static ConfigInstance Config { get => _config; }
        public static ILogDBPathResolver DBPathResolver { get => _dBPathResolver; }
    }
}
