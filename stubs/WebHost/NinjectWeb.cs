// Stand-in for Ninject.Web.Common.OwinHost and Ninject.Web.WebApi.OwinHost: Web API as the last middleware, controllers and bound services from the kernel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using System.Web.Http.Hosting;
using System.Web.Http.Routing;
using Owin;

namespace Ninject.Web.Common.OwinHost
{
    public static class OwinAppBuilderExtensions
    {
        public static IAppBuilder UseNinjectMiddleware(this IAppBuilder app, Func<IKernel> createKernel)
        {
            app.Properties[typeof(IKernel).FullName] = createKernel();
            return app;
        }
    }
}

namespace Ninject.Web.WebApi.OwinHost
{
    public static class OwinWebApiAppBuilderExtensions
    {
        public static IAppBuilder UseNinjectWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            configuration.DependencyResolver = new NinjectDependencyResolver((IKernel)app.Properties[typeof(IKernel).FullName]);
            var server = new HttpMessageInvoker(new HttpServer(configuration));
            return app.Use(async (context, next) =>
            {
                var request = ToRequestMessage(context, configuration);
                var previous = Thread.CurrentPrincipal;
                Thread.CurrentPrincipal = request.GetRequestContext().Principal;
                HttpResponseMessage response;
                try
                {
                    response = await server.SendAsync(request, CancellationToken.None);
                }
                finally
                {
                    Thread.CurrentPrincipal = previous;
                }
                using (request)
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound && request.Properties.ContainsKey(HttpPropertyKeys.NoRouteMatched))
                        await next();
                    else
                        await WriteResponse(context, response);
                    request.DisposeRequestResources();
                }
            });
        }

        private static HttpRequestMessage ToRequestMessage(HttpContext context, HttpConfiguration configuration)
        {
            var source = context.Request;
            var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), source.Url);
            var body = new MemoryStream();
            source.InputStream.CopyTo(body);
            request.Content = new ByteArrayContent(body.ToArray());
            foreach (string key in source.Headers)
            {
                var name = key.ToLowerInvariant();
                if (!request.Headers.TryAddWithoutValidation(name, source.Headers.GetValues(key)))
                    request.Content.Headers.TryAddWithoutValidation(name, source.Headers.GetValues(key));
            }
            var policy = configuration.IncludeErrorDetailPolicy;
            request.SetRequestContext(new HttpRequestContext
            {
                Configuration = configuration,
                Principal = context.User ?? new GenericPrincipal(new GenericIdentity(string.Empty), new string[0]),
                IsLocal = source.IsLocal,
                IncludeErrorDetail = policy == IncludeErrorDetailPolicy.Always || policy != IncludeErrorDetailPolicy.Never && source.IsLocal,
                VirtualPathRoot = source.ApplicationPath,
                Url = new UrlHelper(request)
            });
            return request;
        }

        private static async Task WriteResponse(HttpContext context, HttpResponseMessage response)
        {
            var target = context.Response;
            target.StatusCode = (int)response.StatusCode;
            target.StatusDescription = response.ReasonPhrase;
            var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
            foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
            {
                if (header.Key == "Content-Type")
                    target.ContentType = header.Value.First();
                else
                    target.Headers[header.Key] = string.Join(", ", header.Value);
            }
            if (response.Content != null)
                await response.Content.CopyToAsync(target.OutputStream);
        }
    }

    internal class NinjectDependencyResolver : IDependencyResolver
    {
        private readonly IKernel kernel;

        public NinjectDependencyResolver(IKernel kernel)
        {
            this.kernel = kernel;
        }

        public IDependencyScope BeginScope()
        {
            // There is no per-request scope: the same resolver serves every request and Dispose
            // releases nothing, unlike Ninject's Web API host, which opens a scope per request.
            return this;
        }

        public object GetService(Type serviceType)
        {
            // Only controllers, interfaces and abstract types go to the kernel; other concrete
            // types give null so Web API builds its own, whereas Ninject's resolver asks the
            // kernel for any type.
            if (typeof(IHttpController).IsAssignableFrom(serviceType) || serviceType.IsInterface || serviceType.IsAbstract)
                return kernel.TryGet(serviceType);
            return null;
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            // Always empty here, while Ninject's resolver returns every binding the kernel has for
            // the type.
            return Enumerable.Empty<object>();
        }

        public void Dispose()
        {
        }
    }
}
