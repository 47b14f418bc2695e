/*
 * Implements the stream service's REST operations for feed views, suggested feeds, profile edits,
 * invitations, image reads and video processing. Most handlers resolve route parameters, check the
 * caller's security context and then pass the work to Backend.Feeds or Backend.Accounts.
 * Client-supplied feed URLs become feed filters through getFeedByUrl, which the view and
 * suggested-feed handlers share. Exceptions thrown while creating or updating views are rethrown
 * as ValidationPulseException with the same message. Video transcoding copies the original video
 * into a temp file one window at a time, then streams that file back.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.ServiceModel.Web;
using System.Net;
using System.ServiceModel;
using Newtonsoft.Json;
using Pulse;
using Pulse.Data;
using Pulse.IO;

namespace Pulse.Services
{
    public partial class StreamService : RestService
    {
        /// <summary>
        /// Turns a client-supplied URL into the primary feed filter of the stream it points at.
        /// Three route shapes are tried in turn: stream activities, a feed's activities, and a
        /// single activity. Only the stream-id variable is used, so
        /// ".../{guid}/feeds/{feed-id}/activities" resolves to the stream's primary filter, not to
        /// that feed. Returns null when no shape matches or when stream-id is not a Guid.
        /// </summary>
        private IFeedFilter getFeedByUrl(string url)
        {
            UriTemplate streamTemplate = new UriTemplate("/{stream-id}/activities");
            // Matching is relative to the service base URL. A URL outside that base, or of another
            // shape, gives null and falls through to the next template.
            UriTemplateMatch match = streamTemplate.Match(RestOperationContext.Current.BaseUrl, new Uri(url));
            if (match == null)
            {
                UriTemplate feedTemplate = new UriTemplate("/{stream-id}/feeds/{feed-id}/activities");
                match = feedTemplate.Match(RestOperationContext.Current.BaseUrl, new Uri(url));
                if (match == null)
                {
                    UriTemplate activityTemplate = new UriTemplate("/{stream-id}/activities/{activity-id}");
                    match = activityTemplate.Match(RestOperationContext.Current.BaseUrl, new Uri(url));
                }
            }
            Guid streamId;
            // A match alone is not enough: stream-id must also parse as a Guid before the stream
            // is looked up.
            if (match != null && Guid.TryParse(match.BoundVariables["stream-id"], out streamId))
            {
                // The stream is requested at View level, so a caller can only add feeds they are
                // able to view.
                IFeed stream = getEntity(streamId, AccessLevel.View);
                return Backend.Feeds.GetPrimaryFeedFilter(stream);
            }
            return null;
        }

        // GET stream-id/views

        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/views")]
        public GetFeedViewsResponse GetFeedViews()
        {
            Guid streamId;
            // The boolean result is not checked here. The parsed id is checked against the
            // caller's own ids just below.
            resolveEntityId(RestContext.Parameters["stream-id"], out streamId);

            // Only the caller's account id or the caller's own feed id is accepted. Any other
            // stream gets Forbidden, so one user cannot list another user's views.
            if (streamId != PulseContext.Current.SecurityContext.Account.Id &&
                streamId != PulseContext.Current.SecurityContext.Account.FeedId)
            {
                Abort.Forbidden();
                return null;
            }
             
            // The response lists the four built-in views first, flagged as builtin, and then the
            // user-defined views.
            GetFeedViewsResponse result = new GetFeedViewsResponse();
            List<FeedViewInfo> views = new List<FeedViewInfo>();
            // Every URL is built from the caller's FeedId, not from the route value. For FeedId X
            // this gives "/X/views/topnews" and "/X/activities?view=topnews".
            views.Add(
                new FeedViewInfo(
                    "Top News",
                    createUrl(String.Format("/{0}/views/topnews", PulseContext.Current.SecurityContext.Account.FeedId)),
                    new StreamFeed(null, createUrl(String.Format("/{0}/activities?view=topnews", PulseContext.Current.SecurityContext.Account.FeedId)), false),
                    true
                    ));
            views.Add(
                new FeedViewInfo(
                    "Most Recent",
                    createUrl(String.Format("/{0}/views/personal", PulseContext.Current.SecurityContext.Account.FeedId)),
                    new StreamFeed(null, createUrl(String.Format("/{0}/activities?view=personal", PulseContext.Current.SecurityContext.Account.FeedId)), false),
                    true
                    ));
            views.Add(
                new FeedViewInfo(
                   "Mentions",
                    createUrl(String.Format("/{0}/views/mentions", PulseContext.Current.SecurityContext.Account.FeedId)),
                    new StreamFeed(null, createUrl(String.Format("/{0}/activities?view=mentions", PulseContext.Current.SecurityContext.Account.FeedId)), false),
                    true
                    ));
            views.Add(
                new FeedViewInfo(
                   "Read Later",
                    createUrl(String.Format("/{0}/views/readLater", PulseContext.Current.SecurityContext.Account.FeedId)),
                    new StreamFeed(null, createUrl(String.Format("/{0}/activities?view=readLater", PulseContext.Current.SecurityContext.Account.FeedId)), false),
                    true
                    ));
            // User-defined views are appended after the built-ins. Each is addressed by its Guid
            // Id rather than a keyword and is flagged as not builtin.
            foreach (FeedViewSummary feedView in Backend.Feeds.ListFeedViews())
            {
                views.Add(new FeedViewInfo(
                    feedView.Name,
                    createUrl(String.Format("/{0}/views/{1}", PulseContext.Current.SecurityContext.Account.FeedId, feedView.Id)),
                    new StreamFeed(null, createUrl(String.Format("/{0}/activities?view={1}", PulseContext.Current.SecurityContext.Account.FeedId, feedView.Id)), false),
                    false
                    ));

            }
            result.Views = views.ToArray();

            return result;
        }

        // POST feeds/suggestedfeed/{id}
        [RestOperation(Method = "POST", UriTemplate = "/feeds/suggestedfeed/{id}")]
        public UpdateSuggestedFeedResponse UpdateSuggestedFeed(CreateSuggestedFeedRequest request)
        {
            // Only administrators may change suggested feeds.
            if (!PulseContext.Current.SecurityContext.IsAdministrator)
            {
                Abort.Forbidden();
                return null;
            }
            //Get existing suggested feed from DB using the request Id.
            SuggestedFeed suggestedFeed = Backend.Feeds.GetSuggestedFeed(new Guid(RestOperationContext.Current.Parameters["id"]));

            // Unlike the other early exits, this branch has no return after Abort.NotFound.
            if (suggestedFeed == null)
            {
                Abort.NotFound();
            }
            // The feed list is replaced only when the stored suggested feed already has a Feeds
            // collection. Name and feed-count validation run only inside this branch, after the
            // in-memory list is cleared.
            if (suggestedFeed.Feeds != null)
            {
                suggestedFeed.Feeds.Clear();

                if (String.IsNullOrWhiteSpace(request.Name))
                {
                    throw new ValidationPulseException("Suggested feed name is required.");
                }
                else if (request.Feeds.Count() == 0)
                {
                    throw new ValidationPulseException("Suggested feed must contain at least one feed.");
                }

                // Each URL is converted by getFeedByUrl and added in request order.
                foreach (string url in request.Feeds)
                {
                    IFeedFilter filter = getFeedByUrl(url);
                    suggestedFeed.Feeds.Add(filter);
                }
            }
            // A null name leaves the stored name unchanged, so a request can update the feeds
            // alone.
            if (request.Name != null)
            {
                suggestedFeed.Name = request.Name;
            }
            // The update is persisted before the force step, so ForceSuggestedFeed receives the
            // saved state.
            Backend.Feeds.UpdateSuggestedFeeds(suggestedFeed);
            if (request.Forced)
            {
                Backend.Feeds.ForceSuggestedFeed(suggestedFeed);
            }
            return new UpdateSuggestedFeedResponse();
        }

        // DELETE feeds/suggestedfeed/{id}
        [RestOperation(Method = "DELETE", UriTemplate = "/feeds/suggestedfeed/{id}")]
        public DeleteSuggestedFeedResponse DeleteSuggestedFeed()
        {
            if (!PulseContext.Current.SecurityContext.IsAdministrator)
            {
                Abort.Forbidden();
                return null;
            }
            //Get existing suggested feed from DB using the request Id.
            SuggestedFeed suggestedFeed = Backend.Feeds.GetSuggestedFeed(new Guid(RestOperationContext.Current.Parameters["id"]));

            if (suggestedFeed == null)
            {
                Abort.NotFound();
            }

            // Suggested feeds are removed through the feed-view delete call, using the Id of the
            // suggested feed that was loaded.
            Backend.Feeds.DeleteFeedView(suggestedFeed.Id);

            return new DeleteSuggestedFeedResponse();
        }

        // POST feeds/suggestedfeed
        [RestOperation(Method = "POST", UriTemplate = "/feeds/suggestedfeed")]

        public CreateSuggestedFeedResponse CreateSuggestedFeed(CreateSuggestedFeedRequest request)
        {
            // Administrator check comes before any validation or lookup.
            if (!PulseContext.Current.SecurityContext.IsAdministrator)
            {
                Abort.Forbidden();
                return null;
            }

            // Name and at least one feed URL are required for both the create and the replace
            // paths below.
            if (String.IsNullOrWhiteSpace(request.Name))
            {
                throw new ValidationPulseException("Suggested feed name is required.");
            }
            else if (request.Feeds.Count() == 0)
            {
                throw new ValidationPulseException("Suggested feed must contain at least one feed.");
            }
            // An empty or whitespace Id means create a new suggested feed. Any other Id means
            // replace an existing one.
            if (request.Id == null || request.Id.Trim() == "")
            {

                // GroupId is parsed with the Guid constructor, which throws FormatException for
                // text that is not a Guid.
                SuggestedFeed suggestedFeed = new SuggestedFeed(Guid.NewGuid(), request.Name, new Guid(request.GroupId), request.Forced);

                foreach (string url in request.Feeds)
                {
                    IFeedFilter filter = getFeedByUrl(url);
                    suggestedFeed.Feeds.Add(filter);
                }
                try
                {
                    // Backend exceptions are rewrapped so the caller gets a validation error that
                    // carries the backend message.
                    Backend.Feeds.CreateSuggestedFeed(suggestedFeed);
                }
                catch (Exception ex)
                {
                    throw new ValidationPulseException(ex.Message, ex);
                }
            }
            else
            {
                Guid suggestedFeedId;
                // An Id that is not a Guid is answered with NotModified rather than treated as a
                // new feed.
                if (!Guid.TryParse(request.Id, out suggestedFeedId))
                    Abort.NotModified();
                // Load, delete and re-create run inside one lambda passed to
                // Retry.SnapshotTransaction. The replacement keeps the loaded object's Id.
                Nordetra.Data.Retry.SnapshotTransaction(() =>
                {
                    SuggestedFeed sf = Backend.Feeds.GetSuggestedFeed(suggestedFeedId);

                    if (sf == null)
                    {
                        Abort.NotModified();
                    }

                    // The stored entry is deleted before CreateSuggestedFeed is called with the
                    // same object, whose Id is unchanged, so the result is a full replacement
                    // rather than a merge.
                    Backend.Feeds.DeleteFeedView(suggestedFeedId);
                    // The old filters are dropped, then rebuilt from the request URLs. Name, group
                    // and forced flag are overwritten from the request too.
                    sf.Feeds.Clear();
                    foreach (string url in request.Feeds)
                    {
                        IFeedFilter filter = getFeedByUrl(url);
                        sf.Feeds.Add(filter);
                    }
                    sf.Name = request.Name;
                    sf.GroupId = new Guid(request.GroupId);
                    sf.Forced = request.Forced;
                    try
                    {
                        Backend.Feeds.CreateSuggestedFeed(sf);
                    }
                    catch (Exception ex)
                    {
                        throw new ValidationPulseException(ex.Message, ex);
                    }
                }
                 );
            }

            return new CreateSuggestedFeedResponse();
        }

        // POST stream-id/views
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/views")]
        public CreateFeedViewResponse CreateFeedView(CreateFeedViewRequest request)
        {
            // Only a name is required here. Feeds may be null or empty, which gives a view with no
            // members.
            if (String.IsNullOrWhiteSpace(request.Name))
            {
                throw new ValidationPulseException("View name is required.");
            }

            // New views get a fresh Guid and the User type. This differs from the built-in views
            // and from the Favorites type that DeleteFeedView protects.
            FeedView view = new FeedView(Guid.NewGuid(), request.Name, FeedViewType.User);
            if (request.Feeds != null)
            {
                foreach (string url in request.Feeds)
                {
                    IFeedFilter filter = getFeedByUrl(url);
                    view.Feeds.Add(filter);
                }
            }

            try
            {
                Backend.Feeds.CreateFeedView(view);
            }
            catch (Exception ex)
            {
                throw new ValidationPulseException(ex.Message, ex);
            }

            // Answers 201 Created with a Location header built from the caller's FeedId and the
            // new view Id, e.g. "/X/views/{new-id}".
            Response.StatusCode = System.Net.HttpStatusCode.Created;
            Response.Headers["Location"] = createUrl(String.Format("/{0}/views/{1}", PulseContext.Current.SecurityContext.Account.FeedId, view.Id));

            return new CreateFeedViewResponse();
        }

        // POST stream-id/views/{viewId}
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/views/{view-id}")]
        public CreateFeedViewResponse UpdateFeedView(CreateFeedViewRequest request)
        {
            Guid feedViewId;
            // A view-id that is not a Guid is answered with NotModified.
            if (!Guid.TryParse(RestContext.Parameters["view-id"], out feedViewId))
                Abort.NotModified();

            // Ownership is checked before the view is loaded, so a caller can only update views
            // tied to their own account.
            if (!Backend.Feeds.AccountHasFeedView(PulseContext.Current.SecurityContext.Account.Id, feedViewId))
            {
                Abort.Forbidden();
                return null;
            }

            FeedView updateView = Backend.Feeds.GetFeedView(feedViewId);
            if (updateView == null)
                Abort.NotModified();

            // There are two modes. A non-null Feeds list replaces all members and requires a name
            // and at least one feed. Otherwise a single Url adds or removes one member. The name
            // is applied separately afterwards in either case.
            if (request.Feeds != null)
            {
                if (String.IsNullOrWhiteSpace(request.Name))
                {
                    throw new ValidationPulseException("View name is required.");
                }
                else if (request.Feeds.Count() == 0)
                {
                    throw new ValidationPulseException("View must contain at least one feed.");
                }

                updateView.Feeds.Clear();
                foreach (string url in request.Feeds)
                {
                    IFeedFilter filter = getFeedByUrl(url);
                    updateView.Feeds.Add(filter);
                }
            }
            else if (request.Url != null)
            {
                // In single-URL mode an unresolvable URL is rejected outright, unlike the list
                // mode, which adds whatever getFeedByUrl returns.
                IFeedFilter feed = getFeedByUrl(request.Url);
                if (feed == null)
                {
                    throw new ValidationPulseException("Invalid feed url: " + request.Url);
                }
                if (request.IsMember)
                {
                    // Adding skips a filter whose FeedFilterId is already present, and removal
                    // drops every match, so repeating a request changes nothing. With members A
                    // and B and a URL resolving to B, IsMember true leaves A and B, while false
                    // leaves only A.
                    if (!updateView.Feeds.Any(x => x.FeedFilterId == feed.FeedFilterId))
                        updateView.Feeds.Add(feed);

                }
                else
                {
                    updateView.Feeds.RemoveAll(x => x.FeedFilterId == feed.FeedFilterId);
                }
            }
            // A null name keeps the current name.
            if (request.Name != null)
            {
                updateView.Name = request.Name;
            }
            try
            {
                // Update failures are rethrown as validation errors with the backend message.
                Backend.Feeds.UpdateFeedView(updateView);
            }
            catch (Exception e)
            {
                throw new ValidationPulseException(e.Message, e);
            }

            return new CreateFeedViewResponse();
        }

        // GET stream-id/views/{feedViewId}
        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/views/{feed-view-id}")]
        public GetFeedViewResponse GetFeedView()
        {
            Guid feedViewId;
            Guid streamId;

            // The stream-id must resolve. Its value is used only to build the activities URL in
            // the response.
            if (!resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                Abort.NotFound();
                return null;
            }

            // A Guid view id means a user-defined view and needs an ownership check. Any other
            // text is treated as a built-in view keyword.
            if (Guid.TryParse(RestContext.Parameters["feed-view-id"], out feedViewId))
            {
                if (!Backend.Feeds.AccountHasFeedView(PulseContext.Current.SecurityContext.Account.Id, feedViewId))
                {
                    Abort.Forbidden();
                    return null;
                }

                FeedView feedView = Backend.Feeds.GetFeedView(feedViewId);
                if (feedView != null)
                {
                    
                    // The view's filters are turned into subscription items so the response can
                    // list its members.
                    List<StreamItem> members = getSubscriptions(feedView.Feeds);
                    return new GetFeedViewResponse
                    {
						Feed = new StreamFeed(feedView.Name, createUrl(String.Format("/{0}/activities?view={1}", streamId, feedViewId)), false),
                        Members = members.ToArray(),
                        IsBuiltin = false
                    };
                }
            }
            else
            {
                string viewId = RestContext.Parameters["feed-view-id"];
                string feedName = null;
                // Keywords are matched case-insensitively. Both "timeline" and "personal" map to
                // Most Recent.
                if (String.Compare(viewId, "topnews", true) == 0)
                {
                    feedName = "Top News";
                }
                else if (String.Compare(viewId, "timeline", true) == 0 || String.Compare(viewId, "personal", true) == 0)
                {
                    feedName = "Most Recent";
                }
                else if (String.Compare(viewId, "mentions", true) == 0)
                {
                    feedName = "Mentions";
                }
                else if (String.Compare(viewId, "readLater", true) == 0)
                {
                    feedName = "Read Later";
                }
                else
                {
                    Abort.NotFound();
                    return null;
                }

                // The activities URL echoes the keyword as sent, so "Timeline" yields
                // "?view=Timeline". Built-in views report no members.
                return new GetFeedViewResponse
                {
					Feed = new StreamFeed(feedName, createUrl(String.Format("/{0}/activities?view={1}", streamId, viewId)), false),
                    Members = null,
                    IsBuiltin = true
                };
            }
            // Reached when the id is a Guid and the caller owns it, but no view with that Id
            // exists.
            Abort.NotFound();
            return null;
        }

        // DELETE stream-id/views/{feedViewId}
        [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}/views/{feed-view-id}")]
        public DeleteFeedViewResponse DeleteFeedView()
        {
            Guid feedViewId;
            // A view id that is not a Guid is answered with NotModified, the same as in
            // UpdateFeedView.
            if (!Guid.TryParse(RestContext.Parameters["feed-view-id"], out feedViewId))
                Abort.NotModified();

            if (!Backend.Feeds.AccountHasFeedView(PulseContext.Current.SecurityContext.Account.Id, feedViewId))
            {
                Abort.Forbidden();
                return null;
            }

            // Favorites views cannot be deleted. The view is loaded only to read its Type.
            if (Backend.Feeds.GetFeedView(feedViewId).Type.Equals(FeedViewType.Favorites)){
                throw new ValidationPulseException("Favorite view cannot be deleted.");
            }

            Backend.Feeds.DeleteFeedView(feedViewId);
            return new DeleteFeedViewResponse();
        }

        // POST stream-id/profile
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/profile")]
        public UpdateProfileResponse UpdateProfile(UpdateProfileRequest request)
        {
            Guid feedId;
            // A stream-id that does not resolve falls through to NotFound at the end.
            if (resolveEntityId(RestContext.Parameters["stream-id"], out feedId))
            {
                // Non-administrators may edit only their own feed's profile, and only when their
                // account is not synchronized. A synchronized account throws
                // NotSupportedException. Administrators may edit any feed.
                if (!PulseContext.Current.SecurityContext.IsAdministrator)
                {
                    if (feedId.Equals(PulseContext.Current.SecurityContext.Account.FeedId))
                    {
                        if(Backend.Accounts.AccountIsSynchronized(PulseContext.Current.SecurityContext.Account))
                        {
                            throw new NotSupportedException();
                        }
                    }
                    else
                    {
                        Abort.Forbidden();
                        return null;
                    }
                }
                UserAccount account = (UserAccount)Backend.Accounts.GetAccountByFeed(feedId);
                if (account != null)
                {
                    // The seven contact fields are overwritten from the request even when a value
                    // is null, so omitting a field clears it.
                    account.FirstName = request.FirstName;
                    account.LastName = request.LastName;
                    account.Location = request.Location;
                    account.Department = request.Department;
                    account.Title = request.Title;
                    account.Phone = request.Phone;
                    account.Cell = request.Cell;
                    // Email and settings are changed only by administrators, and only when the
                    // request supplies them.
                    if (PulseContext.Current.SecurityContext.IsAdministrator)
                    {
                        if (request.EmailAddress != null)
                        {
                            account.EmailAddress = request.EmailAddress;
                        }
                        if (request.Settings != null)
                        {
                            // A new UserSettings object is built from the two request values,
                            // replacing the whole settings object.
                            account.Settings = new UserSettings(request.Settings.AllowImpersonation, request.Settings.DefaultLanguage);
                        }
                    }

                    Backend.Accounts.Update(account);

                    return new UpdateProfileResponse();
                }
            }
            Abort.NotFound();
            return null;
        }

        // POST stream-id/activities/{activity-id}/invites
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/activities/{activity-id}/invites")]
        public ActivityInviteResponse Invite(ActivityInviteRequest request)
        {
            Guid feedId;
            Guid activityId;
            // Both the stream and the activity ids must resolve, and the activity must exist.
            // Otherwise the request ends in NotFound.
            if (resolveEntityId(RestContext.Parameters["stream-id"], out feedId) &&
                resolveEntityId(RestContext.Parameters["activity-id"], out activityId))
            {
                Pulse.Activity activity = Backend.Activities.GetSingleActivity(activityId);
                if (activity != null)
                {
                    UriTemplate template = new UriTemplate("/{stream-id}");
                    // Each user URL is matched against "/{stream-id}", and that stream is loaded
                    // at Post level. Missing Users or Groups become empty arrays. Select is lazy,
                    // so these lookups run only when the sequences are enumerated.
                    IEnumerable<UserAccount> accounts = (request.Users ?? new string[0]).Select(x => (UserAccount)Backend.Feeds.GetStreamByFeed(getEntity(template.Match(RestOperationContext.Current.BaseUrl, new Uri(x)).BoundVariables["stream-id"], AccessLevel.Post)));
                    // Group URLs use the same template. The bound id goes straight to the Guid
                    // constructor and GetGroup.
                    IEnumerable<Group> groups = (request.Groups ?? new string[0]).Select(x => Backend.Accounts.GetGroup(new Guid(template.Match(RestOperationContext.Current.BaseUrl, new Uri(x)).BoundVariables["stream-id"])));
                    try
                    {
                        // The sequences are passed unevaluated, so an exception raised while the
                        // invite enumerates them is handled by the catches below.
                        Backend.Feeds.Invite(accounts, groups, request.PersonalMessage, activity);
						return new ActivityInviteResponse();
                    }
					catch (ForbiddenPulseException)
					{
						Abort.Forbidden();
						return null;
					}
					catch (AccessDeniedPulseException)
					{
						Abort.AccessDenied();
						return null;
					}
                }
            }
            Abort.NotFound();
            return null;
        }

        // POST stream-id/invites
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/invites")]
        public StreamInviteResponse Invite(StreamInviteRequest request)
        {
            Guid feedId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out feedId))
            {
                List<UserAccount> accounts = new List<UserAccount>();
                // The target stream must allow Post. Its concrete type decides which invite
                // overload runs below.
                IFeed feed = getEntity(feedId, AccessLevel.Post);
                IHasFeed targetStream = Backend.Feeds.GetStreamByFeed(feed);
                PageSummary targetPageSummary = targetStream as PageSummary;
                ListSummary targetListSummary = targetStream as ListSummary;
                Account targetAccountSummary = targetStream as Account;

                UriTemplate template = new UriTemplate("/{stream-id}");
                // Explicit users are loaded first, each at Post level, replacing the empty list.
                if (request.Users != null)
                {
                    accounts = request.Users.Select(x => (UserAccount)Backend.Feeds.GetStreamByFeed(getEntity(template.Match(RestOperationContext.Current.BaseUrl, new Uri(x)).BoundVariables["stream-id"], AccessLevel.Post))).ToList();
                }
                    if (request.Groups != null)
                    {
                        IEnumerable<Group> groups = request.Groups.Select(x => Backend.Accounts.GetGroup(new Guid(template.Match(RestOperationContext.Current.BaseUrl, new Uri(x)).BoundVariables["stream-id"])));
                        // Groups that were not found are skipped. Members are merged in and
                        // deduplicated by Id, so a user listed directly who is also in a group is
                        // invited once.
                        foreach (Group group in groups.Where(x => x != null))
                        {
                            List<Account> members = Backend.Accounts.ListMembers(group);
                            foreach (Account member in members)
                            {
                                if (!accounts.Any(x => x.Id == member.Id))
                                {
                                    accounts.Add((UserAccount)member);
                                }
                            }
                        }
                    }
                // Page targets may also invite raw email addresses, which go in with the Customers
                // group id.
                if (targetPageSummary != null)
                {
                     if (accounts != null)
                    {
                        Backend.Feeds.Invite(accounts, request.PersonalMessage, targetPageSummary);
                    }
                    if (request.Emails != null)
                    {
                        Backend.Feeds.Invite(request.Emails, request.PersonalMessage, new Guid[] { DatabaseConstants.GroupIds.Customers }, targetPageSummary);
                    }
                    
                    return new StreamInviteResponse();
                }
                else if (targetListSummary != null)
                {
                    if (accounts != null)
                    {
                        Backend.Feeds.Invite(accounts, request.PersonalMessage, targetListSummary);
                    }
                    return new StreamInviteResponse();
                }
                else if (targetAccountSummary != null)
                {
                     if (accounts != null)
                    {
                        Backend.Feeds.Invite(accounts, request.PersonalMessage, targetAccountSummary);
                    }
                    return new StreamInviteResponse();
                }
            }
            // Reached when stream-id does not resolve or the target is not a page, list or
            // account.
            Abort.NotFound();
            return null;
        }

        // GET stream-id/images/{image-id}?size={max,min,normal}
        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/images/{image-id}?size={size}&maxWidth={maxWidth}&maxHeight={maxHeight}&download={download}&quality={quality}")]
        [AuthenticationRequirement(AuthenticationRequirement.None)]
        public System.IO.Stream GetImage()
        {
            Guid streamId;
            // This route needs no authentication, but the stream is still fetched at View level
            // before any image data is read.
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                object stream = getEntity(streamId, AccessLevel.View);
                Guid imageId;
                if (Guid.TryParse(RestContext.Parameters["image-id"], out imageId))
                {
					// download stays false unless the parameter is present and parses as a
					// boolean.
					bool download = false;
					string contentType = null;
					if (RestContext.Parameters["download"] != null)
                    bool.TryParse(RestContext.Parameters["download"], out download);

					// size defaults to "max". The image bytes are supplied as a delegate over
					// Backend.Feeds.GetImageData, and getImageStream also returns the content type
					// through its out parameter.
					System.IO.Stream fileStream = getImageStream(imageId, RestContext.Parameters["size"] ?? "max", () => Backend.Feeds.GetImageData(stream, imageId), out contentType, false, RestContext.Parameters["maxWidth"], RestContext.Parameters["maxHeight"], download);
					// The content type comes from getImageStream, so it matches the stream being
					// returned.
					Response.SetContentType(contentType);

					return fileStream;
                }
            }
            Abort.NotFound();
            return null;
        }

        // Update the server with status of image/video file processing (encoding).
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/videos/{video-id}/ScheduleFileProcessing")]
        public EncodeVideoResponse EncodeVideo(EncodeVideoRequest request)
        {
            Guid id;
            if (Guid.TryParse(RestContext.Parameters["video-id"], out id))
            {
                // The status in the request picks the next step. An original upload schedules an
                // encode task and marks the file Processing. Any other status schedules a CDN
                // upload and marks it Finalized.
                if (request.ProcessingStatus.Equals((int)FileProcessingStatusType.OriginalVersion))
                {
                    // The task is due now with a zero interval. It carries the activity id and the
                    // calling user's id as extension ids.
                    Nordetra.Scheduling.Data.Task task = new Nordetra.Scheduling.Data.Task(Guid.NewGuid(), "Encode Video", (short)TaskType.PostEncode, DateTime.UtcNow, TimeSpan.Zero, true);
					task.ExtensionIds.Add("ActivityId", new Guid(request.ActivityId));
					task.ExtensionIds.Add("UserId", PulseContext.Current.SecurityContext.Account.Id);
                    Backend.Scheduler.Schedule(task);
					Backend.Feeds.UpdateFileProcessingStatus(id, null, FileProcessingStatusType.Processing);
                }
                else
                {
                    // The CDN upload task carries only the activity id.
                    Nordetra.Scheduling.Data.Task task = new Nordetra.Scheduling.Data.Task(Guid.NewGuid(), "Upload Data to CDN", (short)TaskType.PostUploadCdn, DateTime.UtcNow, TimeSpan.Zero, true);
					task.ExtensionIds.Add("ActivityId", new Guid(request.ActivityId));
                    Backend.Scheduler.Schedule(task);
					Backend.Feeds.UpdateFileProcessingStatus(id, null, FileProcessingStatusType.Finalized);
                }

				return new EncodeVideoResponse();
            }
            Abort.NotFound();
            return null;
        }


        // Download the chunks of the file
        // GET /videotranscode/{video-id}
        [RestOperation(Method = "GET", UriTemplate = "/videotranscode/{video-id}")]
		public System.IO.Stream VideoTranscode()
		{
			Guid videoId = Guid.Empty;
			// A missing or non-Guid video id is answered with NotFound before any security check.
			if (RestContext.Parameters["video-id"] == null ||
				!Guid.TryParse(RestContext.Parameters["video-id"], out videoId))
			{
				Abort.NotFound();
				return null;
			}

			// Only the worker account may download, and each link of the context chain is
			// null-checked first.
			if (PulseContext.Current == null || PulseContext.Current.SecurityContext == null ||
				PulseContext.Current.SecurityContext.Account == null ||
				PulseContext.Current.SecurityContext.Account.Id != DatabaseConstants.AccountIds.PulseWorker)
			{
				Abort.AccessDenied();
				return null;
			}

			// 5 MiB windows, so 5 * 1024 * 1024 = 5242880 bytes. The buffer itself is never
			// written to. Only its length sets the window size.
			Int32 iChunkSize = 5 * 1024 * 1024;	// 5MB chunks
			byte[] bytes = new byte[iChunkSize];
			long windowStart = 0;

			// The first window covers bytes 0 up to 5242880 of the original video.
			Pulse.Data.VideoRow video = Pulse.Backend.Current.Feeds.GetVideo(videoId, windowStart, windowStart + bytes.Length, VideoType.Original.ToString());
			string fileId = Guid.NewGuid().ToString();
			// The temp file name is a fresh Guid plus the original file's extension, placed in the
			// image cache folder.
			string fileName = String.Format("{0}{1}", fileId, System.IO.Path.GetExtension(video.FileName));
			string tempPath = PulseConfiguration.Current.ImageCacheFolder;
			string saveFile = System.IO.Path.Combine(tempPath, fileName);
			using (System.IO.FileStream stream = System.IO.File.Open(saveFile, System.IO.FileMode.Create))
			{
				// The loop writes each returned block and moves the window by that block's real
				// length until an empty block comes back. A 12 MiB video reads 5, 5 and 2 MiB, and
				// the next read at 12 MiB returns nothing.
				int iLength = video.Data.Length;
				while (iLength > 0)
				{
					// Write the next chunk of data to file
					stream.Write(video.Data, 0, iLength);
					windowStart = windowStart + iLength;
					video = Pulse.Backend.Current.Feeds.GetVideo(videoId, windowStart, windowStart + bytes.Length, VideoType.Original.ToString());
					iLength = video.Data.Length;
				}
			}
			Response.SetContentType("application/octet-stream");
			Response.SetFilename(fileName);
			// The file is reopened for reading only after the using block has closed the write
			// handle.
			return System.IO.File.OpenRead(saveFile);
		}
	}
}
