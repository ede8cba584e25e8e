// Stand-in for Ninject (not served here): the kernel, modules and bindings that this project calls.
// Load(pattern) loads the NinjectModules of the matching assemblies in the application's bin folder;
// Get<T>() builds the bound type (or a concrete class) with the constructor whose parameters it can resolve.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ninject.Modules;

namespace Ninject
{
    public interface IKernel
    {
        void Load(string filePattern);
        T Get<T>();
        object TryGet(Type service);
    }

    public class StandardKernel : IKernel
    {
        private readonly Dictionary<Type, Type> bindings = new Dictionary<Type, Type>();

        public void Load(string filePattern)
        {
            var domain = AppDomain.CurrentDomain;
            var folders = new[] { domain.BaseDirectory, Path.Combine(domain.BaseDirectory, domain.RelativeSearchPath ?? "bin") };
            var files = folders.Where(Directory.Exists).SelectMany(f => Directory.GetFiles(f, filePattern));
            foreach (var assembly in files.Select(f => Assembly.Load(AssemblyName.GetAssemblyName(f))).Distinct())
            {
                foreach (var type in assembly.GetTypes().Where(t => typeof(NinjectModule).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var module = (NinjectModule)Activator.CreateInstance(type);
                    module.Bindings = bindings;
                    module.Load();
                }
            }
        }

        public T Get<T>()
        {
            var instance = TryGet(typeof(T));
            if (instance == null)
                throw new InvalidOperationException("No binding for " + typeof(T).FullName);
            return (T)instance;
        }

        public object TryGet(Type service)
        {
            Type implementation;
            if (!bindings.TryGetValue(service, out implementation))
            {
                if (service.IsAbstract || service.IsInterface || service.IsValueType || service == typeof(string))
                    return null;
                implementation = service;
            }
            foreach (var constructor in implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var arguments = constructor.GetParameters().Select(p => TryGet(p.ParameterType)).ToArray();
                if (arguments.All(a => a != null))
                    return constructor.Invoke(arguments);
            }
            return null;
        }
    }
}

namespace Ninject.Modules
{
    public abstract class NinjectModule
    {
        internal Dictionary<Type, Type> Bindings;

        public abstract void Load();

        protected Syntax.IBindingToSyntax<T> Bind<T>()
        {
            return new Syntax.BindingToSyntax<T>(Bindings);
        }
    }
}

namespace Ninject.Syntax
{
    public interface IBindingToSyntax<T>
    {
        /// <summary>
        /// To returns void here, unlike Ninject, whose To returns syntax for scopes and further
        /// configuration.
        /// </summary>
        void To<TImplementation>() where TImplementation : T;
    }

    internal class BindingToSyntax<T> : IBindingToSyntax<T>
    {
        private readonly Dictionary<Type, Type> bindings;

        public BindingToSyntax(Dictionary<Type, Type> bindings)
        {
            this.bindings = bindings;
        }

        public void To<TImplementation>() where TImplementation : T
        {
            // A second binding of the same service replaces the first here, while real Ninject
            // keeps both and Get then throws because the match is ambiguous.
            bindings[typeof(T)] = typeof(TImplementation);
        }
    }
}
