/*
 * Builder contract: set a name, then build a log provider.
 */
using SharedModels.Interfaces;

namespace ConnectorRequestRunner.Interfaces
{
    interface ILogProviderBuilder
    {
        void SetName(string name);
        ILogProvider Build();
    }
}
