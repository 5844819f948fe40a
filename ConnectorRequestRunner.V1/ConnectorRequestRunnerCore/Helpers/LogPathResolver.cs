using LogCmdlet;

namespace ConnectorRequestRunnerCore.Helpers
{
    /// <summary>
    /// Not used here. This is instead to use LogDB and LogManager modules
    /// </summary>
    internal class LogPathResolver : LogDBPathResolver
    {
        protected override string GetExecutingDirectoryName()
        {
            return ConnectorRequestRunner.Program.ExecutingDirectoryPath;
        }
    }
}
