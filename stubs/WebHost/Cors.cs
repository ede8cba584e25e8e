// Stand-in for Microsoft.Owin.Cors: CORS headers and preflight answers on the OWIN pipeline.
using System.Threading.Tasks;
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
        /// <summary>
        /// The options argument is ignored and every request is treated as AllowAll, whereas
        /// Microsoft.Owin.Cors applies the given policy.
        /// </summary>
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
