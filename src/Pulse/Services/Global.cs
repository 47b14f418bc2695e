using System;
using System.Web;
using System.Web.Routing;
using Pulse.Services.OAuth;
using Pulse.Services.Rest;

namespace Pulse.Services
{
    /// <summary>
    /// The ASP.NET application (web/Global.asax): maps each service under its path.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // The catch-all {*path} sends every deeper path to the service. Each prefix is given
            // both to the route and to the listener, and the two must match.
            RouteTable.Routes.MapHttpHandler("access/{*path}", RestServiceFactory.CreateIIsRawListener("access", new AccessService()));
            RouteTable.Routes.MapHttpHandler("configuration/{*path}", RestServiceFactory.CreateIIsRawListener("configuration", new ConfigurationService()));
            RouteTable.Routes.MapHttpHandler("streams/{*path}", RestServiceFactory.CreateIIsRawListener("streams", new StreamService()));
            RouteTable.Routes.MapHttpHandler("enterprise/{*path}", RestServiceFactory.CreateIIsRawListener("enterprise", new EnterpriseService()));
            // Only this exact path is routed, so nothing below oauth/authorize reaches the
            // handler.
            RouteTable.Routes.MapHttpHandler("oauth/authorize", new AuthorizeHandler());
        }
    }
}
