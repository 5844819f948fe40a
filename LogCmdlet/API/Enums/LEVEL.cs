namespace LogCmdlet.API.Enums
{
    /// <summary>
    /// Log level numbers for the int level that ILogManager takes.
    /// </summary>
    public static class LEVEL
    {
        public const int DEBUG = (int)SharedModels.Enums.LogLevel.Debug;
        public const int FATAL = (int)SharedModels.Enums.LogLevel.Critical;
    }
}
