/*
 * Configures Web API for OWIN with the route api/{controller}, whose default is Activity, so a
 * bare /api request reaches ActivityController.
 */
using System.Web.Http;
using Owin;

namespace CCUREConnectorService
{
    public class HttpStartup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            HttpConfiguration config = new HttpConfiguration();

            // Routes our host options
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}",
                defaults: new { controller = "Activity"} );

            appBuilder.UseWebApi(config);
        }
    }
}
