/*
 * Builds the Autofac container from which the service resolves its pipe listener, flush timer,
 * configuration, system log provider and storage factory. A static builder instance is created
 * once, and BuildContainer asks it for a new container.
 */
using Autofac;
using LogService.Interfaces;
using LogService.ProvidersDB;
using SharedModels.Helpers;
using SharedModels.Interfaces;
using SharedModels.Providers;
using ConfigManager;

namespace LogService
{
    internal class AutofacContainerBuilder : IContainerBuilder
    {
        private static IContainerBuilder _builder;

        static AutofacContainerBuilder()
        {
            _builder = new AutofacContainerBuilder();
        }

        internal static IContainer BuildContainer()
        {
            return _builder.Create();
        }

        public IContainer Create()
        {
            var builder = new ContainerBuilder();

            // No lifetime is given, so each Resolve of ILogService yields a new LogServiceWCF
            // instance.
            builder.RegisterType<LogServiceWCF>().As<ILogService>();
            builder.Register(component => new SystemLogProvider("LorneTix log service")).As<IEventLogProvider>().SingleInstance();
            // The configuration is read once, when the container is built, and every later
            // registration shares it.
            builder.RegisterInstance(new Configurator<ConfigInstance>(ConfigHelper.GetPath())).SingleInstance();

            builder.Register(c =>
            {
                var config = c.Resolve<Configurator<ConfigInstance>>();
                var timeout = config.Config.FlushTimer;
                // The interval comes from the FlushTimer setting, which ServiceTimer treats as
                // seconds.
                return new ServiceTimer(timeout);
            }).As<ITimer>();

            // Kept as a single instance because the factory caches its storage provider; a factory
            // made per resolve would build a new provider on every flush tick.
            builder.Register(c =>
            {
                var config = c.Resolve<Configurator<ConfigInstance>>();
                var eventLogProvider = c.Resolve<IEventLogProvider>();
                return new ProviderDBFactory(config.Config, eventLogProvider);
            })
            .As<IProviderDBFactory>().SingleInstance();

            return builder.Build();
        }
    }
}
