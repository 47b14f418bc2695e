using System.Web;

namespace Pulse.Web.Modules
{
    /// <summary>
    /// Keeps forms authentication from turning a service's 401 into a redirect to the login page.
    /// </summary>
    public class SuppressFormsAuthenticationRedirectModule : IHttpModule
    {
        public static void SuppressAuthenticationRedirect(HttpContext context)
        {
            context.Response.SuppressFormsAuthenticationRedirect = true;
        }

        public void Init(HttpApplication application)
        {
        }

        public void Dispose()
        {
        }
    }
}
