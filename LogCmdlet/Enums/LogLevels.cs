/*
 * Four severities, implicitly numbered 0 to 3 from Info to Critical, each described by its own
 * name.
 */
using System.ComponentModel;

namespace LogCmdlet.Enums
{
    public enum LogLevels
    {
        [Description("Info")]
        Info,
        [Description("Warning")]
        Warning,
        [Description("Error")]
        Error,
        [Description("Critical")]
        Critical,
    }
}
