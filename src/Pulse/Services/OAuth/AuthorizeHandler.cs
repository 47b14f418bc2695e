using System.Web;
using Pulse.Web.Modules;

namespace Pulse.Services.OAuth
{
    /// <summary>
    /// The start of the OAuth 2 implicit grant (oauth/authorize): a signed-in user grants a
    /// registered client an access token; the user is asked once per client.
    /// </summary>
    public class AuthorizeHandler : IHttpHandler
    {
        /// <summary>
        /// A single instance serves many requests, so the handler keeps no state outside each call.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // The request is validated before the user is known, so a bad request gets 400 even
            // when signed out.
            var request = AuthorizationRequest.CreateFrom(context.Request.Url);
            var handler = new OAuthHandler();
            try
            {
                handler.ValidateAuthorization(request);
            }
            catch (OAuthAuthorizationException ex)
            {
                // The redirect_uri is not the client's, so the error is not sent there.
                context.Response.StatusCode = 400;
                // Only the error code is written, as plain text.
                context.Response.Write(ex.Response.error);
                return;
            }

            var user = PulseContext.Current == null ? null : PulseContext.Current.SecurityContext.Account as UserAccount;
            // When signed in, a POST decides the grant; a GET grants at once if the client was
            // allowed before, and otherwise shows the form.
            if (user == null)
            {
                context.Response.StatusCode = 401;
                // The 401 is sent as is instead of the sign-in page that forms authentication
                // would redirect to.
                SuppressFormsAuthenticationRedirectModule.SuppressAuthenticationRedirect(context);
            }
            else if (context.Request.HttpMethod == "POST")
            {
                // Only "true" grants; any other value, or none, denies and returns the request's
                // state.
                if (context.Request.Form["allow"] == "true")
                    handler.GrantAccessToken(request, user);
                else
                    handler.DenyAccessToken(request, new AuthorizationErrorResponse { error = AuthorizationErrorResponse.Errors.AccessDenied, state = request.state });
            }
            else if (handler.IsAccessGranted(request))
                handler.GrantAccessToken(request, user);
            else
            {
                context.Response.ContentType = "text/html";
                // The client name is HTML-encoded, so markup in it shows as text.
                context.Response.Write("<!DOCTYPE html><html><head><title>Authorize</title></head><body><form method=\"post\"><p>Allow " +
                    HttpUtility.HtmlEncode(Backend.Current.Access.GetClient(request.client_id).Name) + " to use your account?</p>" +
                    "<button name=\"allow\" value=\"true\">Allow</button> <button name=\"allow\" value=\"false\">Deny</button></form></body></html>");
            }
        }
    }
}
