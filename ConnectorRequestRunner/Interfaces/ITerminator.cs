/*
 * Contract for ending the run with an exit code and checking that.
 */
namespace ConnectorRequestRunner.Interfaces
{
    public interface ITerminator
    {
        void Terminate(int code);
        bool IsTerminated { get; }
    }
}
