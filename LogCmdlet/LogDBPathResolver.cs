/*
 * Places Log.db in the directory of the configuration file from ConfigHelper.
 */
using LogCmdlet.API.Interfaces;
using SharedModels.Helpers;
using System.IO;

namespace LogCmdlet
{
    public class LogDBPathResolver : ILogDBPathResolver
    {
        private const string LogFileName = "Log.db";
        public LogDBPathResolver()
        {
            Path = System.IO.Path.Combine(GetExecutingDirectoryName(), LogFileName);
        }

        /// <summary>
        /// Called from the constructor, so an override runs before the subclass's own constructor
        /// body and cannot rely on its fields.
        /// </summary>
        protected virtual string GetExecutingDirectoryName()
        {
            return System.IO.Path.GetDirectoryName(ConfigHelper.GetPath());
        }

        public string Path { get; private set; }
    }
}
