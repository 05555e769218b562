/*
 * Collects registrations as deferred actions and builds an Autofac container from them, with
 * resolve calls and a file logger of its own. Build replays every queued action into a fresh
 * ContainerBuilder. It wraps the result in InternalContainer, which forwards each call to the real
 * container but hands any resolved IChangeLocation object to the IResourceManager singleton. The
 * usual order is Register (often through the extension methods), then Build, then Resolve, then
 * Stop.
 */
using Autofac;
using Autofac.Core;
using Autofac.Core.Lifetime;
using Autofac.Core.Resolving;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;

namespace Common.DependencyInjection
{
    public class AutofacContainerHost
    {
        /// <summary>
        /// Renders local time with its offset, a three-letter level, the event's remaining
        /// properties as JSON, then the message and any exception.
        /// </summary>
        private const string LOG_TEMPLATE = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Properties:j}] {Message:lj}{NewLine}{Exception}";
        private ContainerBuilder containerBuilder;
        /// <summary>
        /// Kept for the host's lifetime so that every Build replays the whole list in the order it
        /// was added.
        /// </summary>
        private readonly List<Action<ContainerBuilder>> registrations = new List<Action<ContainerBuilder>>();
        /// <summary>
        /// Null until the first Build; every Resolve overload dereferences it, so resolving before
        /// Build throws NullReferenceException.
        /// </summary>
        private IContainer container;
        private readonly ILogger logger;

        public AutofacContainerHost()
        {
            var loggerConfiguration = new LoggerConfiguration()
                     .Enrich.WithProperty("ver", "1")
                     .MinimumLevel.Verbose();
            // Writes every level to logs/container.log under the working directory; the file rolls
            // daily and also on reaching 3145728 bytes (3 × 1024 × 1024), when a new file is
            // started.
            logger = loggerConfiguration.WriteTo.File(Path.Combine("logs", "container.log"),
                              outputTemplate: LOG_TEMPLATE,
                              fileSizeLimitBytes: 3145728L,
                              rollingInterval: RollingInterval.Day,
                              restrictedToMinimumLevel: LogEventLevel.Verbose,
                              rollOnFileSizeLimit: true
                              ).CreateLogger();
        }

        public ILogger Logger => logger;

        public IContainer Container => container;

        /// <summary>
        /// Registrations apply from the next Build on; anything added after Build is not visible to
        /// the current container.
        /// </summary>
        public AutofacContainerHost Register(Action<ContainerBuilder> action)
        {
            registrations.Add(action);
            // Returning the host lets calls be chained, as the extension methods do.
            return this;
        }

        public T Resolve<T>()
        {
            return container.Resolve<T>();
        }

        public T Resolve<T>(params Parameter[] parameters)
        {
            return container.Resolve<T>(parameters);
        }

        public object Resolve(Type type)
        {
            return container.Resolve(type);
        }

        public object Resolve(Type type, IEnumerable<Parameter> parameters)
        {
            return container.Resolve(type, parameters);
        }

        public object Resolve(Type type, params Parameter[] parameters)
        {
            return container.Resolve(type, parameters);
        }

        public void Build()
        {
            // A builder builds once, so each Build gets a new one with every registration made so far.
            containerBuilder = new ContainerBuilder();
            registrations.ForEach(action => action(containerBuilder));
            // InternalContainer's constructor resolves IResourceManager, so Build throws when no
            // registration provides it.
            container = new InternalContainer(containerBuilder.Build());

            // Resolved through the wrapper and discarded so the config singleton is created, and
            // any failure to create it surfaces, during Build rather than on first use.
            _ = container.Resolve<Abstracts.Configurations.IConfigHelper>();
        }

        public void Stop()
        {
            // The null check lets Stop run even when Build never did; disposing the Serilog logger
            // closes its file.
            container?.Dispose();
            (logger as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Decorates the built container: every member forwards to it, and only ResolveComponent
        /// adds behavior.
        /// </summary>
        private class InternalContainer : IContainer
        {
            private readonly IContainer container;
            private Abstracts.Location.IResourceManager resourceManager;

            public InternalContainer(IContainer container)
            {
                // Resolved from the inner container before this wrapper exists, so the resource
                // manager itself never passes through ResolveComponent below.
                resourceManager = container.Resolve<Abstracts.Location.IResourceManager>();
                this.container = container;
            }

            public IDisposer Disposer => container.Disposer;

            public object Tag => container.Tag;

            public IComponentRegistry ComponentRegistry => container.ComponentRegistry;

            public event EventHandler<LifetimeScopeBeginningEventArgs> ChildLifetimeScopeBeginning
            {
                add
                {
                    container.ChildLifetimeScopeBeginning += value;
                }
                remove
                {
                    container.ChildLifetimeScopeBeginning -= value;
                }
            }
            public event EventHandler<ResolveOperationBeginningEventArgs> ResolveOperationBeginning
            {
                add
                {
                    container.ResolveOperationBeginning += value;
                }
                remove
                {
                    container.ResolveOperationBeginning -= value;
                }
            }
            public event EventHandler<LifetimeScopeEndingEventArgs> CurrentScopeEnding
            {
                add
                {
                    container.CurrentScopeEnding += value;
                }
                remove
                {
                    container.CurrentScopeEnding -= value;
                }
            }

            public ILifetimeScope BeginLifetimeScope()
            {
                return container.BeginLifetimeScope();
            }

            public ILifetimeScope BeginLifetimeScope(object tag)
            {
                return container.BeginLifetimeScope(tag);
            }

            public ILifetimeScope BeginLifetimeScope(Action<ContainerBuilder> configurationAction)
            {
                return container.BeginLifetimeScope(configurationAction);
            }

            public ILifetimeScope BeginLifetimeScope(object tag, Action<ContainerBuilder> configurationAction)
            {
                return container.BeginLifetimeScope(tag, configurationAction);
            }
            public void Dispose()
            {
                container.Dispose();
            }

            /// <summary>
            /// Each object returned through this wrapper is checked; an IChangeLocation is stored
            /// by the resource manager under its ResourceIndex, replacing whatever that index held,
            /// so it hears of later culture changes.
            /// </summary>
            public object ResolveComponent(IComponentRegistration registration, IEnumerable<Parameter> parameters)
            {
                var resolveModel = container.ResolveComponent(registration, parameters);
                if (resolveModel is Abstracts.Location.IChangeLocation changeLocation)
                {
                    resourceManager.AddChangeLocation(changeLocation);
                }
                return resolveModel;
            }
        }

    }
}
