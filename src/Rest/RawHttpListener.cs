/*
 * Serves as the single WCF entry point for raw HTTP requests under one path. Request picks an
 * operation from the OperationMap list, sets up per-request state, then hands the message to that
 * operation's invoker. Operations are ordered by priority and template specificity, and the first
 * one whose verb and template both match wins. Before invoking, RestOperationContext.Current is
 * set for the request, and initializeContext builds PulseContext from an existing login, an OAuth
 * token or a Windows identity, falling back to an anonymous context. A RestException becomes its
 * own reply message, and any other exception becomes a 500 with a plain 'Server Error' body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web;
using Pulse.Data;

namespace Pulse.Services.Rest {
    /// <summary>
    /// One instance serves all requests concurrently, so its fields are set in the constructor and
    /// only read afterwards. Prefix address filtering lets the service receive addresses below its
    /// endpoint address.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(AddressFilterMode = System.ServiceModel.AddressFilterMode.Prefix,
                        InstanceContextMode = InstanceContextMode.Single,
                        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RawHttpListener : IRawHttpListener {
        /// <summary>
        /// Filled once in the constructor; a lazily built operations sequence is enumerated only
        /// there.
        /// </summary>
        private List<OperationMap> _maps = new List<OperationMap>();
        private string _path;
        /// <summary>
        /// When set, a request whose security context has no account in the Administrators group is
        /// refused with AccessDeniedRestException.
        /// </summary>
        private bool _adminOnly;
        public RawHttpListener(string path, IEnumerable<OperationMap> operations, bool adminOnly) {
            foreach (var op in operations) {
                _maps.Add(op);
            }
            _adminOnly = adminOnly;
            _path = path;
        }

        /// <summary>
        /// Runs only when a connection string is configured; otherwise PulseContext is left as it
        /// is. The sources are tried in order: an authenticated ASP.NET user that already has a
        /// PulseContext, then an OAuth access token, then a Windows identity. The first that yields
        /// an account sets PulseContext.
        /// </summary>
        private void initializeContext() {
            if ( PulseConfiguration.Current.ConnectionString != null ) {
                bool authenticated = false;

                var winIdentity = HttpContext.Current.User.Identity as System.Security.Principal.WindowsIdentity;

                // The query string is taken from the RestOperationContext set in Request, so that
                // context must exist before this method runs.
                var col = System.Web.HttpUtility.ParseQueryString(RestOperationContext.Current.Request.QueryString);

                if ( HttpContext.Current != null &&
                        HttpContext.Current.User != null &&
                        HttpContext.Current.User.Identity.IsAuthenticated &&
                        PulseContext.Current != null ) {
                    authenticated = true;
                }
                else if ( col["access_token"] != null ||
                    ( RestOperationContext.Current.Request.Headers["Authorization"] != null && 
                      RestOperationContext.Current.Request.Headers["Authorization"].StartsWith("OAuth ", StringComparison.InvariantCultureIgnoreCase ) ) ) {
                    // The query parameter wins over the header. 'OAuth ' is six characters, so a
                    // header of 'OAuth abc' yields the token 'abc'.
                    var token = col["access_token"] ??
                        RestOperationContext.Current.Request.Headers["Authorization"].Substring(6);
                    Account account;
                    ClientInfo clientInfo;
                    // An unknown token refuses the request outright. A known token with no account
                    // falls through to the anonymous context below.
                    if ( Backend.Current.Access.GetAccountForToken(token, out account, out clientInfo) ) {
                        if ( account != null ) {
                            var feed = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(account);
                            bool isAdmin = Backend.Current.Accounts.IsInGroup(account, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
                            // The security context records the account, whether it is an
                            // administrator, whether it may view public content, and the client
                            // the token belongs to.
                            PulseContext.SetCurrentContext(new PulseContext(new SecurityContext(account, isAdmin, 
                                            Backend.Current.Accounts.CanViewPublicContent(account.Id), null, clientInfo), new FeedContext(feed)));
                            authenticated = true;
                        }
                    } else {
                        throw new OAuthAccessDeniedRestException();
                    }
                }
                else if ( winIdentity != null && winIdentity.IsAuthenticated ) {
                    // Looks up the account linked to the Windows user's SID; a user with no linked
                    // account stays unauthenticated.
                    var account = Backend.Current.Accounts.GetLinkedAccount(
                        "AccountProvider/Id", winIdentity.User.ToString(),
                        DatabaseConstants.AuthenticationProviders.Any);
                    if ( account != null ) {
                        var feed = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(account);
                        bool isAdmin = Backend.Current.Accounts.IsInGroup(account, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
                        PulseContext.SetCurrentContext(new PulseContext(new SecurityContext(account, isAdmin, Backend.Current.Accounts.CanViewPublicContent(account.Id), null, null), new FeedContext(feed)));
                        authenticated = true;
                    }
                }
                // Create anonymous security context
                if ( !authenticated ) {
                    // An existing security context is kept. Only a missing one is replaced, by an
                    // anonymous one with no account and no rights.
                    if ( PulseContext.Current == null || PulseContext.Current.SecurityContext == null ) {
                        PulseContext.SetCurrentContext(new PulseContext(new SecurityContext(null, false, false, null, null), new FeedContext(null)));
                    }
                }

                // Checked after authentication, so an anonymous context fails here as well.
                if ( _adminOnly ) {
                    // Ensure security context is administrator.
                    var account = PulseContext.Current.SecurityContext.Account;
                    if ( account == null || !Backend.Current.Accounts.IsInGroup(account, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators)) ) {
                        throw new AccessDeniedRestException();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Host header the client sent, or null when the message has no HTTP request
        /// property or no Host header.
        /// </summary>
        public string getHost(Message message) {
			if ( message.Properties.ContainsKey("httpRequest") ) {
				var request = message.Properties["httpRequest"] as HttpRequestMessageProperty;
				if ( request != null && request.Headers["Host"] != null ) {
					return request.Headers["Host"];
				}
			}
			return null;
        }

        /// <summary>
        /// A target host starting with 'api.' marks an API request, which must also pass the app
        /// permission check.
        /// </summary>
        bool isApiRequest(Uri uri)
        {
            return uri.Host.StartsWith("api.");
        }

        /// <summary>
        /// For a demand D and granted rights G, the check passes only when G &amp; (Api | D) equals
        /// Api | D. G must therefore hold the Api bit and every bit of D; G = Api alone fails any
        /// non-empty D. A context with no app is forbidden before the check.
        /// </summary>
        void ensureAppPermission(AppPermission permission)
        {
            if (PulseContext.Current.SecurityContext.App == null)
                throw new ForbiddenRestException();
            if ((Backend.Current.Access.GetMyPermission(PulseContext.Current.SecurityContext.App) & (AppPermission.Api | permission)) != (AppPermission.Api | permission))
                throw new ForbiddenRestException();
        }

        /// <summary>
        /// Routes one request and turns a RestException or any other exception into a reply
        /// message.
        /// </summary>
        public Message Request(Message message) {
            var request = (HttpRequestMessageProperty)message.Properties[HttpRequestMessageProperty.Name];
            var response = RestOperationContext.Current.Response;
            var col = HttpUtility.ParseQueryString(request.QueryString);
            // A query parameter httpMethod overrides the HTTP verb, so a POST with
            // httpMethod=DELETE is routed as DELETE.
            string method = col["httpMethod"] ?? request.Method;
            try {
                ensureSafeRequest(message, request);

                var to = message.Headers.To;
                // Base address for template matching: the scheme and host of the target, the
                // application's root path and this listener's path. With root '/app/' and path
                // 'rest', templates match below '/app/rest'.
                var uri = new Uri(to.Scheme + "://" + to.Host + System.Web.VirtualPathUtility.ToAbsolute("~/") + _path);
                // Of the templates of one priority that fit, the one with the most literal segments
                // wins, then the one that binds the most values.
                foreach (var op in _maps.OrderByDescending(x => x.Priority).ThenBy(x => x.UriTemplate.PathSegmentVariableNames.Count).ThenByDescending(x => boundValues(x.UriTemplate.Match(uri, to)))) {
                    // The verb is compared case-insensitively, so 'get' matches an operation
                    // registered as 'GET'.
                    if (String.Compare(method, op.Method, StringComparison.InvariantCultureIgnoreCase) == 0) {
                        var match = op.UriTemplate.Match(uri, message.Headers.To);
                        if (match != null) {
                            // Setup rest operation context
                            var host = message.Headers.To.Authority;
                            // The Host header, when present, replaces the target authority, so the
                            // stored URI shows the host the client used.
                            var calculatedHost = getHost(message);
                            if ( calculatedHost != null ) {
                                host = calculatedHost;
                            }

                            var pathAndQuery = uri.PathAndQuery;
                            var fullUri = string.Format("{0}://{1}{2}", message.Headers.To.Scheme, host, pathAndQuery);

                            // Must be set before initializeContext and the invoker run, because
                            // both read the request through this context.
                            RestOperationContext.Current = new RestOperationContext(new Uri(fullUri), match.BoundVariables, request, response);
                            // Create PulseContext
                            initializeContext();

                            // Ensure app permission of current request
                            if (isApiRequest(message.Headers.To))
                                ensureAppPermission(op.Demand);
                            
                            // Invoke operation
                            return op.Invoker.Invoke(message);
                        }
                    }
                }
                // Reached when no operation matched both the verb and the template.
                throw new NotFoundRestException();
            }
            catch (RestException restException) {
                var restMsg = restException.GetMessage();
                // Headers the operation had already set on the response are dropped; the status
                // and headers travel on the exception's message instead.
                RestOperationContext.Current.Response.Headers.Clear();
                return restMsg;
            }
            catch (Exception ex) {
                // Traces the verb, the query string and the full exception, then replies 500 with
                // a fixed body, so exception details are not sent to the client.
                var req = RestOperationContext.Current.Request;

                Diag.Utility.Trace(System.Diagnostics.TraceEventType.Error, (int)Diag.TraceIds.ServiceUnhandledException, null, null, 
                    Resources.ServiceUnhandledException, req.Method, RestOperationContext.Current.Request.QueryString, ex.ToString());
                var msg = Message.CreateMessage(MessageVersion.None, "",
                                                  new StringBodyWriter("Server Error"));

                msg.Properties.Add("WebBodyFormatMessageProperty", new WebBodyFormatMessageProperty(WebContentFormat.Raw));
                RestOperationContext.Current.Response.StatusCode = HttpStatusCode.InternalServerError;
                RestOperationContext.Current.Response.StatusDescription = "Internal Server Error";
                return msg;
            }
        }

        /// <summary>
        /// Counts template variables that received a value. A failed match counts 0, so it sorts
        /// last among templates with the same priority and variable count.
        /// </summary>
        static int boundValues(UriTemplateMatch match) {
            return match == null ? 0 : match.BoundVariables.AllKeys.Count(x => match.BoundVariables[x] != null);
        }

        private void ensureSafeRequest(Message message, HttpRequestMessageProperty httpRequestProperty) {
            if ( isApiRequest(message.Headers.To) )
                return;
        }
    }

    /// <summary>
    /// Pairs an HTTP verb and URI template with the invoker that serves it, its routing priority
    /// and the app permission demanded on API hosts.
    /// </summary>
    public class OperationMap {
        public OperationMap(string method, System.UriTemplate template, OperationInvoker invoker, int priority, AppPermission demand) {
            UriTemplate = template;
            Invoker = invoker;
            Method = method;
            Priority = priority;
            Demand = demand;
        }

        public AppPermission Demand { get; set; }
        public string Method { get; set; }
        public System.UriTemplate UriTemplate { get; set; }
        public OperationInvoker Invoker { get; set; }
        public int Priority { get; set; }
    }
}
