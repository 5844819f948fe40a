/*
 * Contract for running a PowerShell script at a given path with a message, returning its execution
 * result.
 */
using IPCommunicator.Models;
using SharedModels;

namespace ConnectorRequestRunner.Workers.Interfaces
{
    public interface IPowershellWorker
    {
        PowerShellExecutionResult RunPowershellScript(string scriptPath, MessageInfo lorneTixRequest);
    }
}
