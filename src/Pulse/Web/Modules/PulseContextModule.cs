/*
 * Turns an authenticated ASP.NET request into a PulseContext once authentication has run. The
 * forms identity name is resolved to an account, and the account's primary feed, administrator
 * membership and public-content permission are put into the request's security and feed contexts.
 */
using System;
using System.Web;
using Pulse.Data;

namespace Pulse.Web.Modules
{
    /// <summary>
    /// Sets the PulseContext of a caller signed in with a forms cookie, whose name is an account
    /// id or a login name.
    /// </summary>
    public class PulseContextModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PostAuthenticateRequest += (sender, e) => setContext(((HttpApplication)sender).Context);
        }

        static void setContext(HttpContext context)
        {
            // Without a configured database, or for an anonymous request, the request goes on with
            // no PulseContext set.
            if (PulseConfiguration.Current.ConnectionString == null || context.User == null || !context.User.Identity.IsAuthenticated)
                return;

            var backend = Backend.Current;
            string name = context.User.Identity.Name;
            Guid accountId;
            // A name that parses as a Guid is taken as an account id; any other name is looked up
            // as a login linked to the account provider.
            var account = Guid.TryParse(name, out accountId)
                ? backend.Accounts.GetAccount(accountId)
                : backend.Accounts.GetLinkedAccount(DatabaseConstants.ExternalSystems.AccountProviderName, name, DatabaseConstants.AuthenticationProviders.Any);
            // A missing or disabled account leaves the context unset, so the request is handled as
            // one without a Pulse user even though forms authentication succeeded.
            if (account == null || account.Disabled)
                return;

            var feed = backend.Feeds.GetPrimaryAccountFeedFilter(account);
            bool isAdmin = backend.Accounts.IsInGroup(account, backend.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
            PulseContext.SetCurrentContext(new PulseContext(new SecurityContext(account, isAdmin,
                            backend.Accounts.CanViewPublicContent(account.Id), null, null), new FeedContext(feed)));
        }

        public void Dispose()
        {
        }
    }
}
