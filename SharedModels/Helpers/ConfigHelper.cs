/*
 * Finds Connector.config for the calling assembly, first beside it and then up to five parent
 * folders above.
 */
using System;
using System.IO;
using System.Reflection;

namespace SharedModels.Helpers
{
    public static class ConfigHelper
    {
        public static String GetPath()
        {
            var connectorIdPath = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            var configFilename = @"Connector.config";
            var configFilePath = Path.Combine(connectorIdPath, configFilename);
            if (!File.Exists(configFilePath))
            {
                var foldersToLook = 5;
                var currentFolder = connectorIdPath;
                // Each pass appends one more '..', checking folders one to five levels up; the
                // first hit wins.
                for (int i = 0; i < foldersToLook; i++)
                {
                    currentFolder = Path.Combine(currentFolder, @"..");
                    var fullPath = Path.Combine(currentFolder, configFilename);
                    if (File.Exists(fullPath))
                    {
                        configFilePath = fullPath;
                        break;
                    }
                }
            }

            // With no hit this is still the unfound path beside the assembly.
            return configFilePath;
        }
    }
}
