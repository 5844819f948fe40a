/*
 * Builder contract: set a name, then build an event log provider.
 */
using SharedModels.Interfaces;

namespace ConnectorRequestRunner.Interfaces
{
    interface IEventLogBuilder
    {
        void SetName(string name);
        IEventLogProvider Build();
    }
}
