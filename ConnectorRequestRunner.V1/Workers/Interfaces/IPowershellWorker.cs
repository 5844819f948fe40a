using IPCommunicator.Models;
using SharedModels;

namespace ConnectorRequestRunner.Workers.Interfaces
{
    public interface IPowershellWorker
    {
        /// <summary>
        /// Run single script.
        /// <br/>
        /// Using direct params instead of reffering to one json objeect, because of a simjpler readability
        /// </summary>
        /// <param name="scriptPath"></param>
        /// <param name="lorneTixRequest"></param>
        /// <returns></returns>
        PowerShellExecutionResult RunPowershellScript(string scriptPath, MessageInfo lorneTixRequest);
    }
}
