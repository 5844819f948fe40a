/*
 * Builder contract: set the event log name, then build its provider.
 */
using SharedModels.Interfaces;

namespace ConnectorRequestRunner.Interfaces
{
    internal interface IEventLogBuilder
    {
        void SetName(string name);
        IEventLogProvider Build();
    }
}
