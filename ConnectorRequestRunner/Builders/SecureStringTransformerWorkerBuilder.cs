/*
 * Holds a log manager and creates a SecureStringTransformerWorker with it on Build; SetLogManager
 * must come first, or the worker receives null.
 */
using ConnectorRequestRunner.Interfaces;
using ConnectorRequestRunner.Workers;
using ConnectorRequestRunner.Workers.Interfaces;
using LogCmdlet.API.Interfaces;
using System;

namespace ConnectorRequestRunner.Builders
{
    class SecureStringTransformerWorkerBuilder : ISecureStringTransformerWorkerBuilder, IDisposable
    {
        ILogManager _logManager;

        public ISecureStringTransformer Build()
        {
            return new SecureStringTransformerWorker(_logManager);
        }

        /// <summary>
        /// Clears the stored log manager, so a later Build passes null to the worker.
        /// </summary>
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
