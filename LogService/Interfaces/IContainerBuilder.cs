/*
 * Produces the dependency container the service resolves its components from.
 */
using Autofac;

namespace LogService.Interfaces
{
    public interface IContainerBuilder
    {
        IContainer Create();
    }
}
