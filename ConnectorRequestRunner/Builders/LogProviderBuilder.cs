/*
 * Stores a connector name and builds a ServiceLogProvider from it; calling Build before SetName
 * passes null.
 */
using ConnectorRequestRunner.Interfaces;
using LogCmdlet;
using SharedModels.Interfaces;

namespace ConnectorRequestRunner.Builders
{
    class LogProviderBuilder : ILogProviderBuilder
    {
        string _name;
        public ILogProvider Build()
        {
            return new ServiceLogProvider(_name);
        }

        public void SetName(string name)
        {
            _name = name;
        }
    }
}
