/*
 * Registers the runner's builders, the log path resolver, the pipe server and the IPC readers with
 * Autofac, so resolving an interface yields its concrete class. A single static instance backs
 * BuildContainer, and each call to it builds a fresh container.
 */
using Autofac;
using ConnectorRequestRunner.Workers;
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
        /// Builds container with all needed instances registered
        /// </summary>
        /// <returns></returns>
        public IContainer Create()
        {
            // Autofac's default registrations create a new instance for each resolve, so setter
            // state on one builder is not shared with another resolve.
            var builder = new ContainerBuilder();

            builder.RegisterType<LogManagerBuilder>()
                .As<Interfaces.ILogManagerBuilder>();

            builder.RegisterType<ConnectorRequestRunnerCore.Helpers.LogPathResolver>()
                .As<ILogDBPathResolver>();

            builder.RegisterType<EventLogBuilder>()
                .As<Interfaces.IEventLogBuilder>();

            builder.RegisterType<LogProviderBuilder>()
                .As<Interfaces.ILogProviderBuilder>();

            builder.RegisterType<PowershellWorkerBuilder>()
                .As<Interfaces.IPowershellWorkerBuilder>();

            builder.RegisterType<TimerBuilder>()
                .As<Interfaces.ITimerBuilder>();

            builder.RegisterType<PipesServer>()
                .As<IPipesServer>();

            builder.RegisterType<IPCStringReader>()
                .As<IIPCStringReader>();

            builder.RegisterType<IPCJsonReader>()
                .As<IIPCJsonReader>();

            // Constructor dependencies, such as the three that LogManagerBuilder takes, are filled
            // from these registrations when a type is resolved.
            return builder.Build();
        }
    }
}
