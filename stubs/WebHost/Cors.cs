// Stand-in for Microsoft.Owin.Cors and Microsoft.AspNet.WebApi.Cors: CORS headers and preflight answers on the OWIN pipeline, and the Web API side's headers.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Cors;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use((context, next) =>
            {
                var request = context.Request;
                var origin = request.Headers["Origin"];
                if (origin == null)
                    return next();
                context.Response.AppendHeader("Access-Control-Allow-Origin", origin);
                context.Response.AppendHeader("Access-Control-Allow-Credentials", "true");
                var method = request.Headers["Access-Control-Request-Method"];
                if (request.HttpMethod != "OPTIONS" || method == null)
                    return next();
                context.Response.AppendHeader("Access-Control-Allow-Methods", method);
                var headers = request.Headers["Access-Control-Request-Headers"];
                if (headers != null)
                    context.Response.AppendHeader("Access-Control-Allow-Headers", headers);
                return Task.CompletedTask;
            });
        }
    }
}

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class EnableCorsAttribute : Attribute
    {
        public EnableCorsAttribute(string origins, string headers, string methods, string exposedHeaders)
        {
            Origins = origins.Split(',').Select(o => o.Trim()).ToArray();
            ExposedHeaders = exposedHeaders;
        }

        internal string[] Origins { get; }

        internal string ExposedHeaders { get; }
    }

    internal class CorsMessageHandler : DelegatingHandler
    {
        private readonly EnableCorsAttribute cors;

        public CorsMessageHandler(EnableCorsAttribute cors)
        {
            this.cors = cors;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            var origin = request.Headers.TryGetValues("Origin", out var values) ? values.First() : null;
            var any = cors.Origins.Contains("*");
            if (origin != null && (any || cors.Origins.Contains(origin)))
            {
                response.Headers.TryAddWithoutValidation("Access-Control-Allow-Origin", any ? "*" : origin);
                if (!string.IsNullOrEmpty(cors.ExposedHeaders))
                    response.Headers.TryAddWithoutValidation("Access-Control-Expose-Headers", cors.ExposedHeaders);
            }
            return response;
        }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration httpConfiguration, EnableCorsAttribute defaultPolicyProvider)
        {
            httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(defaultPolicyProvider));
        }
    }
}
