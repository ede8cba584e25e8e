/*
 * Web application class whose start handler does nothing.
 */
using System.Web;
using System.Web.Http;

namespace KravMagaMobile
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
        }
    }
}
