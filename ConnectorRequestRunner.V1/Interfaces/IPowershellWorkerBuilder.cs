/*
 * Contract for supplying a log manager, then building a PowerShell worker that uses it.
 */
using ConnectorRequestRunner.Workers.Interfaces;
using LogCmdlet.API.Interfaces;

namespace ConnectorRequestRunner.Interfaces
{
    public interface IPowershellWorkerBuilder
    {
        void SetLogManager(ILogManager logManager);
        IPowershellWorker Build();
    }
}
