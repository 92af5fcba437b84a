/*
 * Registers one route at start-up, {controller}/{action}/{id}, defaulting to Main and Index with
 * id optional.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace WebHost
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Main", action = "Index", id = UrlParameter.Optional });
        }
    }
}
