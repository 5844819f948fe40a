/*
 * Supplies the full file path of the log database, read-only.
 */
namespace LogCmdlet.API.Interfaces
{
    public interface ILogDBPathResolver
    {
        string Path { get; }
    }
}
