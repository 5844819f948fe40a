/*
 * Gives the log manager set through SetLogManager to each new PowershellWorker that Build creates.
 * Dispose clears it, so later builds get null until SetLogManager is called again.
 */
using ConnectorRequestRunner.Workers;
using ConnectorRequestRunner.Workers.Interfaces;
using LogCmdlet.API.Interfaces;
using System;

namespace ConnectorRequestRunner.Builders
{
    internal class PowershellWorkerBuilder : Interfaces.IPowershellWorkerBuilder, IDisposable
    {
        ILogManager _logManager;
        
        public IPowershellWorker Build()
        {
            return new PowershellWorker(_logManager);
        }

        public void Dispose()
        {
            _logManager = null;
        }

        public void SetLogManager(ILogManager logManager)
        {
            _logManager = logManager;
        }
    }
}
