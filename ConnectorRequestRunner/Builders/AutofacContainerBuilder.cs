/*
 * Registers the runner's builders, log path resolver, pipe server and IPC readers in an Autofac
 * container. A static constructor creates a single builder instance, and BuildContainer calls its
 * Create, so each call returns a new, independent container.
 */
using Autofac;
using ConnectorRequestRunner.Interfaces;
using ConnectorRequestRunner.Workers.Interfaces;
using IPCommunicator;
using IPCommunicator.Interfaces;
using LogCmdlet.API.Interfaces;

namespace ConnectorRequestRunner.Builders
{
    public class AutofacContainerBuilder : IContainerBuilder
    {
        static IContainerBuilder _containerBuilder;

        static AutofacContainerBuilder()
        {
            _containerBuilder = new AutofacContainerBuilder();
        }

        public static IContainer BuildContainer()
        {
            return _containerBuilder.Create();
        }

        /// <summary>
        /// Each registration uses Autofac's default per-dependency lifetime, so every resolve
        /// returns a new instance. Builders such as LogManagerBuilder get their constructor
        /// arguments from the other registrations here.
        /// </summary>
        public IContainer Create()
        {
            ContainerBuilder containerBuilder = new ContainerBuilder();
            containerBuilder.RegisterType<LogManagerBuilder>().As<ILogManagerBuilder>();
            containerBuilder.RegisterType<LogPathResolver>().As<ILogDBPathResolver>();
            containerBuilder.RegisterType<EventLogBuilder>().As<IEventLogBuilder>();
            containerBuilder.RegisterType<LogProviderBuilder>().As<ILogProviderBuilder>();
            containerBuilder.RegisterType<PowershellWorkerBuilder>().As<IPowershellWorkerBuilder>();
            containerBuilder.RegisterType<TimerBuilder>().As<ITimerBuilder>();
            containerBuilder.RegisterType<PipesServer>().As<IPipesServer>();
            containerBuilder.RegisterType<IPCStringReader>().As<IIPCStringReader>();
            containerBuilder.RegisterType<IPCJsonReader>().As<IIPCJsonReader>();
            containerBuilder.RegisterType<SecureStringTransformerWorkerBuilder>().As<ISecureStringTransformerWorkerBuilder>();
            // After Build the registrations are fixed; adding a service means adding another line
            // above.
            return containerBuilder.Build();
        }
    }
}
