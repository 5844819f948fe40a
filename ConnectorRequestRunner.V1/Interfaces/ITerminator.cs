/*
 * Ends the run with an exit code and reports whether that happened.
 */
namespace ConnectorRequestRunner.Interfaces
{
    public interface ITerminator
    {
        bool IsTerminated { get; }

        void Terminate(int code);
    }
}
