/*
 * Holds one static Autofac container for the whole process. Start builds it once from
 * ServiceConfig, and Resolve hands out services from it, throwing if Start has not run. Stop
 * disposes the container but leaves the field set, so IsStarted still returns true afterwards and
 * a later Start returns early.
 */
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using Autofac;
using LorraVex.TapIntegration;
using System;
using LorraVex.TapIntegration.Config;
using LorraVex.Entities;

namespace LorraVex
{
    public static class BootStrapper
    {
        public static ILifetimeScope _rootScope = null;

        public static bool IsStarted()
        {
            return _rootScope != null;
        }

        public static void Start(ServiceConfig config)
        {
            // A second call returns here without rebuilding, so the config passed to it is
            // ignored.
            if (_rootScope != null)
            {
                return;
            }

            ContainerBuilder builder = new ContainerBuilder();

            // InstancePerDependency gives each Resolve<QContext>() its own context, which callers
            // dispose with using.
            builder.Register(ctx => new QContext(config.Database))
                .AsSelf()
                .InstancePerDependency();

            _rootScope = builder.Build();
        }

        public static void Stop()
        {
            // Cleanly dispose the container, giving all singleton
            // factory-registered services opportunities to dispose
            // of themselves properly.
            _rootScope.Dispose();
        }

        public static T Resolve<T>()
        {
            if (_rootScope == null)
            {
                throw new Exception("Bootstrapper hasn't been started!");
            }

            return _rootScope.Resolve<T>();
        }

        /// <summary>
        /// Same as Resolve&lt;T&gt;(), but passes Autofac parameters on to the resolve call.
        /// </summary>
        public static T Resolve<T>(params Autofac.Core.Parameter[] parameters)
        {
            if (_rootScope == null)
            {
                throw new Exception("Bootstrapper hasn't been started!");
            }

            return _rootScope.Resolve<T>(parameters);
        }
    }
}
