/*
 * Contract for creating a configured Autofac container.
 */
using Autofac;

namespace ConnectorRequestRunner
{
    public interface IContainerBuilder
    {
        IContainer Create();
    }
}
