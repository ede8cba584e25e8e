/*
 * Configures Web API routes, a custom binder for userId parameters and camel-case JSON output, and
 * returns the same configuration object it was given.
 */
using KravMagaMobile.ModelBinders;
using Newtonsoft.Json.Serialization;
using System.Web.Http;

namespace KravMagaMobile
{
    public static class WebApiConfig
    {
        #region Methods (1) 

        // Public Methods (1) 

        public static HttpConfiguration Register(HttpConfiguration config)
        {
            // Registers Route attributes such as v2/payment and NotifyURL, alongside the
            // api/{controller}/{id} convention route.
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(name: "DefaultApi",
                                       routeTemplate: "api/{controller}/{id}",
                                       defaults: new { id = RouteParameter.Optional });


            // Every int parameter named exactly userId is bound by UserIdModelBinder; returning
            // null leaves all other parameters to default binding.
            config.ParameterBindingRules.Add(param =>
            {
                if (param.ParameterType == typeof(int) && param.ParameterName == "userId")
                    return new UserIdModelBinder(param);
                return null;
            }
            );

            // Property names are camel-cased, so OrderId serializes as orderId.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            return config;
        }

        #endregion Methods 

    }
}
