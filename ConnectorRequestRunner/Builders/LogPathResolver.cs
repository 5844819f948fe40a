/*
 * Makes the base path resolver use Program.ExecutingDirectoryPath as its executing directory.
 */
using LogCmdlet;

namespace ConnectorRequestRunner.Builders
{
    class LogPathResolver : LogDBPathResolver
    {
        protected override string GetExecutingDirectoryName()
        {
            return Program.ExecutingDirectoryPath;
        }
    }
}
