/*
 * Sets up Web API routing: attribute routes first, then a template that takes controller and
 * action names from the URL, with id optional.
 */
using System.Web.Http;

namespace MAGNEFLEX.Lib
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
