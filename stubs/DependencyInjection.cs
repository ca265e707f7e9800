// Stands in for the maker's dependency-injection libraries, built on the Unity container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.DependencyInjection.Unity;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Microsoft.Extensions.Hosting;
using Unity;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public interface IDependencyFactory
    {
        IDependencyFactory RegisterType<TFrom, TTo>() where TTo : TFrom;
        IDependencyFactory RegisterTypeAsSingleton<TFrom, TTo>(string name = null) where TTo : TFrom;
        IDependencyFactory RegisterInstance<T>(T instance, string name = null);
        IDependencyFactory Initialize();
    }

    public interface IDependencyResolver
    {
        T Resolve<T>();
        IEnumerable<T> ResolveAll<T>();
    }
}

namespace Braroro.Elvovia.Libs.DependencyInjection.Unity
{
    /// <summary>
    /// Registrations and resolution on one Unity container. Named registrations are the ones
    /// ResolveAll returns.
    /// </summary>
    public class UnityDependencyFactory : IDependencyFactory, IDependencyResolver
    {
        private readonly IUnityContainer container = new UnityContainer();

        public IDependencyFactory RegisterType<TFrom, TTo>() where TTo : TFrom
        {
            container.RegisterType<TFrom, TTo>();
            return this;
        }

        public IDependencyFactory RegisterTypeAsSingleton<TFrom, TTo>(string name = null) where TTo : TFrom
        {
            container.RegisterSingleton<TFrom, TTo>(name);
            return this;
        }

        public IDependencyFactory RegisterInstance<T>(T instance, string name = null)
        {
            container.RegisterInstance(name, instance);
            return this;
        }

        public IDependencyFactory Initialize() => this;

        public T Resolve<T>() => container.Resolve<T>();

        public IEnumerable<T> ResolveAll<T>() => container.ResolveAll<T>();
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseDependencyInjectionUnity(this IDependencyFactory dependencyFactory)
        {
            ((Braroro.Elvovia.TC.Libs.Abstractions.DependencyInjection.DependencyFactoryBase)dependencyFactory).Container = new UnityDependencyFactory();
            return dependencyFactory;
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.DependencyInjection
{
    /// <summary>
    /// A factory whose registrations go to the container that a Use...() call plugs in.
    /// Initialize registers the factory itself, then runs OnInitialize.
    /// </summary>
    public abstract class DependencyFactoryBase : IDependencyFactory, IDependencyResolver
    {
        internal UnityDependencyFactory Container { get; set; }

        protected abstract void OnInitialize();

        public IDependencyFactory Initialize()
        {
            Container.RegisterInstance<IDependencyResolver>(this);
            Container.RegisterInstance<IDependencyFactory>(this);
            OnInitialize();
            return this;
        }

        public IDependencyFactory RegisterType<TFrom, TTo>() where TTo : TFrom
        {
            Container.RegisterType<TFrom, TTo>();
            return this;
        }

        public IDependencyFactory RegisterTypeAsSingleton<TFrom, TTo>(string name = null) where TTo : TFrom
        {
            Container.RegisterTypeAsSingleton<TFrom, TTo>(name);
            return this;
        }

        public IDependencyFactory RegisterInstance<T>(T instance, string name = null)
        {
            Container.RegisterInstance(instance, name);
            return this;
        }

        public T Resolve<T>() => Container.Resolve<T>();

        public IEnumerable<T> ResolveAll<T>() => Container.ResolveAll<T>();
    }

    public abstract class DependencyFactoryBase<T> : DependencyFactoryBase where T : DependencyFactoryBase<T>, new()
    {
        public static T Instance { get; } = new T();
    }
}

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class DependencyFactoryExtensions
    {
        /// <summary>
        /// Registers a hosted service as a named singleton, so StartServices finds it.
        /// </summary>
        public static IDependencyFactory RegisterService<T>(this IDependencyFactory dependencyFactory) where T : IHostedService
        {
            return dependencyFactory.RegisterTypeAsSingleton<IHostedService, T>(typeof(T).FullName);
        }

        public static void StartServices(this IDependencyFactory dependencyFactory, CancellationToken cancellationToken)
        {
            foreach (var service in ((IDependencyResolver)dependencyFactory).ResolveAll<IHostedService>().ToList())
            {
                Logger.Info($"Start service {service.GetType().Name}");
                service.StartAsync(cancellationToken).GetAwaiter().GetResult();
            }
        }
    }
}
