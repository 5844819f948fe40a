/*
 * Gathers a log manager and a secure-string transformer, then creates a PowershellWorker from both
 * on Build. Both setters should run first, since unset fields are passed as null.
 */
using ConnectorRequestRunner.Interfaces;
using ConnectorRequestRunner.Workers;
using ConnectorRequestRunner.Workers.Interfaces;
using LogCmdlet.API.Interfaces;
using System;

namespace ConnectorRequestRunner.Builders
{
    class PowershellWorkerBuilder : IPowershellWorkerBuilder, IDisposable
    {
        ILogManager _logManager;
        ISecureStringTransformer _secureStringTransformer;

        public IPowershellWorker Build()
        {
            return new PowershellWorker(_logManager, _secureStringTransformer);
        }

        /// <summary>
        /// Only the log manager reference is cleared; the transformer reference stays set.
        /// </summary>
        public void Dispose()
        {
            _logManager = null;
        }

        public void SetLogManager(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public void SetSecureStringTransformer(ISecureStringTransformer secureStringTransformer)
        {
            _secureStringTransformer = secureStringTransformer;
        }
    }
}
