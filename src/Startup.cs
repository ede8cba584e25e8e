/*
 * Configures the OWIN pipeline at startup. It builds the Ninject kernel and the Web API
 * configuration, allows CORS from all origins, and mounts two OAuth bearer token servers. It then
 * hands Web API to Ninject and starts the cron scheduler.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Http;
using KravMagaMobile.DAL;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.OAuth;
using Owin;
using Ninject;
using Ninject.Web.Common.OwinHost;
using Ninject.Web.WebApi.OwinHost;
using Microsoft.Owin.Security;
using System.Data.Entity.SqlServer;


[assembly: OwinStartup(typeof(KravMagaMobile.Startup))]

namespace KravMagaMobile
{
    public class Startup
    {

        public void Configuration(IAppBuilder app)
        {
            // The same kernel is shared by both token providers and the Ninject middleware, so all
            // of them resolve services from one container.
            var kernel = NinjectConfig.CreateKernel();
            HttpConfiguration config = WebApiConfig.Register(new HttpConfiguration());
            app.UseCors(CorsOptions.AllowAll);
            var myProvider = new ApplicationOAuthProvider(kernel);
            // Issues tokens at /Token through ApplicationOAuthProvider, each valid for 14 days.
            app.UseOAuthBearerTokens(new OAuthAuthorizationServerOptions
            {

                TokenEndpointPath = new PathString("/Token"),
                Provider = myProvider,
                AuthorizeEndpointPath = new PathString("/api/Users/Login"),
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(14),
                AllowInsecureHttp = true
            });


            var myFBGoogleProvider = new FBGoogleOAuthProvider(kernel);

            // A second server with its own provider issues tokens at /FBGoogle/Token, with the
            // same lifetime and authorize path.
            app.UseOAuthBearerTokens(new OAuthAuthorizationServerOptions
            {

                TokenEndpointPath = new PathString("/FBGoogle/Token"),
                Provider = myFBGoogleProvider,
                AuthorizeEndpointPath = new PathString("/api/Users/Login"),
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(14),
                AllowInsecureHttp = true
            });

            // Registered after CORS and the token servers, so OWIN runs those before requests
            // reach Web API.
            app.UseNinjectMiddleware(() => kernel);
            app.UseNinjectWebApi(config);

            // Read the cron schedule for the scheduler from web config
            string CronSchedule = System.Web.Configuration.WebConfigurationManager.AppSettings["CronSchedule"].ToString();
            // The scheduler starts during startup, using the cron expression from the CronSchedule
            // setting.
            Scheduler scheduler = new Scheduler();
            scheduler.Start(CronSchedule);
        }
    }
}
