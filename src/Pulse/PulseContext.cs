using System;
using System.Web;

namespace Pulse
{
    /// <summary>
    /// The caller of the current request: kept in the ASP.NET request items, or in a thread-static
    /// slot when no ASP.NET request is current.
    /// </summary>
    public class PulseContext
    {
        /// <summary>
        /// Each thread has its own slot, and a value stays there until it is set again, including
        /// on a reused thread.
        /// </summary>
        [ThreadStatic]
        static PulseContext _context;

        public PulseContext(SecurityContext securityContext, FeedContext feedContext)
        {
            SecurityContext = securityContext;
            FeedContext = feedContext;
        }

        public SecurityContext SecurityContext { get; private set; }
        public FeedContext FeedContext { get; private set; }

        public static PulseContext Current
        {
            get
            {
                // During a request only the request items count, and the thread slot is ignored.
                if (HttpContext.Current != null)
                    return (PulseContext)HttpContext.Current.Items["PulseContext"];
                return _context;
            }
        }

        /// <summary>
        /// Only one of the two places is written, matching where Current reads.
        /// </summary>
        public static void SetCurrentContext(PulseContext context)
        {
            if (HttpContext.Current != null)
                HttpContext.Current.Items["PulseContext"] = context;
            else
                _context = context;
        }
    }

    public class SecurityContext
    {
        /// <param name="identity">Always null in the callers.</param>
        public SecurityContext(Account account, bool isAdministrator, bool canViewPublicContent, object identity, ClientInfo app)
        {
            Account = account;
            IsAdministrator = isAdministrator;
            CanViewPublicContent = canViewPublicContent;
            App = app;
        }

        public Account Account { get; private set; }
        public bool IsAdministrator { get; private set; }
        public bool CanViewPublicContent { get; private set; }
        public ClientInfo App { get; private set; }

        /// <summary>
        /// Anonymous means there is no account, whatever the other flags hold.
        /// </summary>
        public bool IsAnonymous
        {
            get { return Account == null; }
        }

        /// <summary>
        /// True for the caller's own stream.
        /// </summary>
        public bool Is(IHasFeed feed)
        {
            // This compares feed ids and is false when anonymous or when there is no feed.
            return Account != null && feed != null && feed.FeedId == Account.FeedId;
        }
    }

    public class FeedContext
    {
        public FeedContext(IFeedFilter myFeed)
        {
            MyFeed = myFeed;
        }

        public IFeedFilter MyFeed { get; private set; }
    }
}
