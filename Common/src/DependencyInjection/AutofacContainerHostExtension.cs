/*
 * Extension methods that queue singleton registrations on an AutofacContainerHost; nothing reaches
 * Autofac until Build replays the queued actions.
 */
using Autofac;
using Prism.Events;
using Common.Abstracts;
using Common.Abstracts.Configurations;
using Common.Configurations;
using Common.Communication.Net;
using Common.Abstracts.Location;
using Common.Location;
using Common.Logging;

namespace Common.DependencyInjection
{
    public static class AutofacContainerHostExtension
    {
        /// <summary>
        /// Build resolves IConfigHelper and IResourceManager, and the resource manager's
        /// constructor needs ISimpleLogger and IConfigHelper, so this must be queued before Build.
        /// </summary>
        public static AutofacContainerHost RegisterDefault(this AutofacContainerHost autofacContainerHost)
        {
            _ = autofacContainerHost.Register(containerBuilder =>
            {
                _ = containerBuilder.RegisterType<EventAggregator>().As<IEventAggregator>().SingleInstance();
                _ = containerBuilder.RegisterType<ConfigHelper>().As<IConfigHelper>().SingleInstance();
                _ = containerBuilder.RegisterType<SerilogWrapper>().As<ISimpleLogger>().SingleInstance();
                _ = containerBuilder.RegisterType<MutiLanguageResourceManager>().As<IResourceManager>().SingleInstance();
            });
            return autofacContainerHost;
        }

        /// <summary>
        /// Calling any of these twice queues a second registration, and Autofac then resolves the
        /// service from the last one registered.
        /// </summary>
        public static AutofacContainerHost RegisterUdpSocketManager(this AutofacContainerHost autofacContainerHost)
        {
            _ = autofacContainerHost.Register(containerBuilder =>
            {
                _ = containerBuilder.RegisterType<UdpSocketDeviceManager>().As<IUdpSocketDeviceManager>().SingleInstance();
            });
            return autofacContainerHost;
        }

        public static AutofacContainerHost RegisterBroadcastManager(this AutofacContainerHost autofacContainerHost)
        {
            _ = autofacContainerHost.Register(containerBuilder =>
            {
                _ = containerBuilder.RegisterType<BroadcastManager>().As<IBroadcastManager>().SingleInstance();
            });
            return autofacContainerHost;
        }

    }
}
