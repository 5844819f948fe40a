/*
 * Keeps the name given to SetName and creates a SystemLogProvider with it on Build; if SetName was
 * never called, the name is null.
 */
using ConnectorRequestRunner.Interfaces;
using SharedModels.Interfaces;
using SharedModels.Providers;

namespace ConnectorRequestRunner.Builders
{
    internal class EventLogBuilder : IEventLogBuilder
    {
        string _name;

        public IEventLogProvider Build()
        {
            return new SystemLogProvider(_name);
        }

        public void SetName(string name)
        {
            _name = name;
        }
    }
}
