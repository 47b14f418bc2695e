/*
 * Lets a route serve one fixed IHttpHandler. The extension methods build a Route whose route
 * handler returns that same handler instance for every request, so a single object handles all
 * requests that match the URL pattern.
 */
using System.Web;
using System.Web.Security;
using System.Web.Routing;
using System.Security.Cryptography;

namespace Pulse.Services.Rest {
	public class HttpHandlerRouteHandler : IRouteHandler {
		IHttpHandler _handler;
		
		public HttpHandlerRouteHandler(IHttpHandler handler) {
			_handler = handler;
		}
		public IHttpHandler GetHttpHandler(RequestContext requestContext) {
			return _handler;
		}
	}

  public static class HttpHandlerExtensions {
    public static void MapHttpHandler(this RouteCollection routes, string url, IHttpHandler handler) {
      // The short form registers an unnamed route with null defaults and null constraints.
      MapHttpHandler(routes, null, url, null, null, handler);
    }
    public static void MapHttpHandler(this RouteCollection routes, string name, string url, object defaults, object constraints, IHttpHandler handler) {
      Route r = new Route(url, new HttpHandlerRouteHandler(handler));
      r.Defaults = new RouteValueDictionary(defaults);
      r.Constraints = new RouteValueDictionary(constraints);
      routes.Add(name, r);
    }
  }
}
