/*
 * Builder contract: supply a log manager, then build a secure-string transformer.
 */
using ConnectorRequestRunner.Workers.Interfaces;
using LogCmdlet.API.Interfaces;

namespace ConnectorRequestRunner.Interfaces
{
    public interface ISecureStringTransformerWorkerBuilder
    {
        void SetLogManager(ILogManager logManager);
        ISecureStringTransformer Build();
    }
}
