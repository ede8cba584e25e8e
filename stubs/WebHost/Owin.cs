// Stand-in for Owin, Microsoft.Owin and Microsoft.Owin.Host.SystemWeb: the app builder, and an IHttpModule that runs the OwinStartup's middleware on System.Web.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using Microsoft.Owin;
using Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(Func<HttpContext, Func<Task>, Task> middleware);
    }
}

namespace Microsoft.Owin
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
        {
            StartupType = startupType;
        }

        public Type StartupType { get; }
    }

    public struct PathString
    {
        /// <summary>
        /// Any string is accepted here; Microsoft.Owin's PathString throws ArgumentException unless
        /// a non-empty value starts with a slash.
        /// </summary>
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public interface IFormCollection
    {
        string this[string key] { get; }
    }

    public interface IOwinRequest
    {
        Task<IFormCollection> ReadFormAsync();
    }

    internal class OwinRequest : IOwinRequest, IFormCollection
    {
        private readonly HttpRequest request;

        public OwinRequest(HttpRequest request)
        {
            this.request = request;
        }

        public string this[string key] => request.Form[key];

        public Task<IFormCollection> ReadFormAsync()
        {
            return Task.FromResult<IFormCollection>(this);
        }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    public class OwinHttpModule : IHttpModule
    {
        private static readonly object Sync = new object();
        private static AppBuilder builder;

        public void Init(HttpApplication application)
        {
            lock (Sync)
            {
                if (builder == null)
                {
                    var app = new AppBuilder();
                    // Only an OwinStartup attribute is looked for, in assemblies that reference
                    // this one; Katana also honours the owin:AppStartup setting and a class named
                    // Startup.
                    var startup = BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                        .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(AppBuilder).Assembly.GetName().Name))
                        .SelectMany(a => a.GetCustomAttributes<OwinStartupAttribute>()).First().StartupType;
                    startup.GetMethod("Configuration").Invoke(Activator.CreateInstance(startup), new object[] { app });
                    builder = app;
                }
            }
            var handler = new EventHandlerTaskAsyncHelper((sender, e) => builder.Invoke(application.Context));
            application.AddOnBeginRequestAsync(handler.BeginEventHandler, handler.EndEventHandler);
        }

        public void Dispose()
        {
        }
    }

    internal class AppBuilder : IAppBuilder
    {
        private readonly List<Func<HttpContext, Func<Task>, Task>> middleware = new List<Func<HttpContext, Func<Task>, Task>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IAppBuilder Use(Func<HttpContext, Func<Task>, Task> handler)
        {
            middleware.Add(handler);
            return this;
        }

        public async Task Invoke(HttpContext context)
        {
            var passed = false;
            Func<int, Task> run = null;
            run = i =>
            {
                if (i < middleware.Count)
                    return middleware[i](context, () => run(i + 1));
                passed = true;
                return Task.CompletedTask;
            };
            await run(0);
            if (!passed)
                context.ApplicationInstance.CompleteRequest();
        }
    }
}
