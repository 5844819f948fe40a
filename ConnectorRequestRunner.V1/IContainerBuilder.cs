using Autofac;

namespace ConnectorRequestRunner
{
    public interface IContainerBuilder
    {
        /// <summary>
        /// Build new container with deps to DB
        /// </summary>
        /// <returns></returns>
        IContainer Create();
    }
}
