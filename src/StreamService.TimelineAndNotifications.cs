/*
 * Serves the REST operations for one stream. These list a stream's subscriptions, count pending
 * activities, page timeline, question and notification results, read single activities and their
 * assignments, and update activities and task status. Each public operation reads route and query
 * values from RestContext.Parameters and usually resolves the stream with resolveEntityId and
 * getEntity. It then calls Backend.Feeds or Backend.Activities and shapes the results into
 * response objects with helpers such as getActivities, getActivity and getNotifications. Failure
 * paths call an Abort method and return null. Paging links are rebuilt from createUrl plus the
 * incoming query values, so the client sends back the same view, filter and type it asked for.
 * Every single-activity read goes through getActivityResponse or getActivityForFeedResponse, and
 * both rely on getSingleActivityEnsureAccess for the guest access check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net.Mail;
using Pulse.Data;
using Nordetra.Data;
using System.Transactions;
using Nordetra.Identity.Synchronization;
using Pulse.Web.Modules;

namespace Pulse.Services
{
    public partial class StreamService : RestService
    {
        /// <summary>
        /// Builds the subscription list of an account or a list stream from three sources: feed
        /// filters, followed lists (accounts only) and phrase searches. The optional url and type
        /// query values narrow which sources and entries are included, and the entries come back
        /// sorted by name.
        /// </summary>
        [RestOperation("GET", "/{stream-id}/subscriptions?url={filter-url}&type={filter-type}")]
        public GetStreamListResponse GetSubscriptions()
        {
            // Keyed by stream URL, so that entries from different sources with the same URL become
            // one StreamItem whose Feeds arrays are merged, rather than duplicate rows.
            var streams = new Dictionary<string, StreamItem>();
            Guid entityId;
            // An id that cannot be resolved ends the request as not found before any backend
            // lookup is made.
            var idIsValid = this.resolveEntityId(RestContext.Parameters["stream-id"], out entityId);
            if (idIsValid == false)
            {
                Abort.NotFound();
                return null;
            }

            // Determine requesting entity.
            var rootEntity = getEntity(entityId);
            var entityObj = this.Backend.Feeds.GetStreamByFeed(rootEntity);

            ListDetail tag = null;
            List<IFeedFilter> filters = null;
            Guid? accountId = null;
            // The account branch needs the account to have a primary account feed filter. An
            // account without one fails this test and is checked against the ListSummary case
            // next.
            if (entityObj is Account && this.Backend.Feeds.GetPrimaryAccountFeedFilter((Account)entityObj) != null)
            {
                filters = this.Backend.Feeds.ListAccountSubscriptions((Account)entityObj);
                accountId = ((Account)entityObj).Id;
                if (((Account)entityObj).Id.Equals(PulseContext.Current.SecurityContext.Account.Id))
                {
                    // When callers look at their own subscriptions, the filter for their own feed
                    // is removed. Single requires exactly one filter with that FeedId; zero or
                    // several matches would throw.
                    filters.Remove(filters.Single(x => x.FeedId == ((Account)entityObj).FeedId));
                }
            }
            else if (entityObj is ListSummary)
            {
                // The list detail kept in tag is used again in the phrase section, which reads its
                // Searches when the entity is not an account.
                var list = entityObj as ListSummary;
                if (list != null)
                {
                    tag = this.Backend.Feeds.GetList(list.Id);
                    filters = tag.Feeds;
                }
                else
                {
                    Abort.NotFound();
                    return null;
                }
            }
            else
            {
                Abort.NotFound();
                return null;
            }

            // Both query values may be missing, and null means no narrowing. The url value is
            // compared against each candidate's URL, and type picks which groups of entries are
            // produced.
            var url = RestContext.Parameters["filter-url"];
            var type = RestContext.Parameters["filter-type"];
            // The caller's own MyFeed filter is left out before the rest is handed to
            // getSubscriptions. ToList runs that query once, so the merge loop below does not
            // repeat it.
            var systemStreams = getSubscriptions(filters.Where(x=>x.FeedFilterId != PulseContext.Current.FeedContext.MyFeed.FeedFilterId), url, type, accountId).ToList();
            // Filter-based entries are only kept when type is absent or is system, user or page,
            // compared case-insensitively. For example, type "TAG" skips this block, and "Page"
            // keeps it.
            if (type == null ||
                string.Compare(type, "system", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                string.Compare(type, "user", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                string.Compare(type, "page", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                foreach (var systemStream in systemStreams)
                {
                    if (streams.ContainsKey(systemStream.Url))
                    {
                        // A second entry with an existing URL merges its feeds into the first with
                        // Union instead of being added, since Dictionary.Add would throw on the
                        // duplicate key.
                        streams[systemStream.Url].Feeds = streams[systemStream.Url].Feeds.Union(systemStream.Feeds).ToArray();
                    }
                    else
                    {
                        streams.Add(systemStream.Url, systemStream);
                    }
                }
            }

            if (entityObj is Account)
            {
                // Add list subscriptions.
                if (type == null || string.Compare(type, "tag", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    // Followed lists only apply to account streams, and only when type is absent
                    // or "tag".
                    var lists = this.Backend.Feeds.ListListFollowingForAccount(((Account)entityObj).Id);
                    foreach (var list in lists)
                    {
                        var feed = this.Backend.Feeds.GetFeedByStream(list);
                        // For a list whose feed id is G, the three URLs are
                        // createUrl("/G/avatar"), createUrl("/G") and createUrl("/G/activities").
                        // The dictionary key is the base URL, while the url filter and the
                        // FeedInfo use the activities URL.
                        var imageUrl = createUrl("/" + feed.FeedId.ToString() + "/avatar");
                        var listUrl = createUrl("/" + feed.FeedId.ToString());
                        var feedUrl = createUrl("/" + feed.FeedId.ToString() + "/activities");
                        // A url filter selects a list by its activities URL, so passing the base
                        // list URL matches nothing here.
                        if (url == null || string.Compare(url, feedUrl, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            StreamItem s;
                            if (streams.ContainsKey(listUrl))
                            {
                                s = streams[listUrl];
                            }
                            else
                            {
                                this.Backend.Feeds.IsNotificationEnabled(list);
                                // A new tag entry starts with an empty Feeds array and carries the
                                // list's notification flag. Its single FeedInfo is added just
                                // below, in the same way as for an entry that already existed.
                                s = new StreamItem(listUrl, imageUrl, list.Name, list.Description, "tag", this.Backend.Feeds.IsNotificationEnabled(list), new FeedInfo[0]);
                                streams.Add(listUrl, s);
                            }

                            s.Feeds = s.Feeds.Union(new[] { new FeedInfo(list.Name, feedUrl) }).ToArray();
                        }
                    }
                }
            }

            if (type == null || string.Compare(type, "phrase", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // An account's saved phrase searches come from the backend. A list's phrases come
                // from tag.Searches, each wrapped with Guid.Empty as its id.
                var searches = (entityObj is Account)
                    ? this.Backend.Feeds.ListSearchSubscriptions(((Account)entityObj).Id)
                    : tag.Searches.Select(s => new SearchSubscription(Guid.Empty, s)).ToList();
                foreach (var search in searches)
                {
                    // The whole phrase URL is built with the raw phrase and then URL-encoded, and
                    // the url filter is encoded the same way, so the comparison is between two
                    // encoded strings and ignores case.
                    var streamUrl = HttpUtility.UrlEncode(createUrl("/search/phrases?p=" + search.Phrase));
                    var streamUrlEncoded = HttpUtility.UrlEncode(url);
                    // primaryUrl encodes only the phrase, giving the query form used in the
                    // FeedInfo. For the phrase "a b", HttpUtility.UrlEncode yields "a+b", so the
                    // FeedInfo points at createUrl("/search/phrases?p=a+b").
                    var primaryUrl = createUrl("/search/phrases?p=" + HttpUtility.UrlEncode(search.Phrase));
                    if (url == null || string.Compare(streamUrlEncoded, streamUrl, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // After a match the key is decoded back to the plain form,
                        // createUrl("/search/phrases?p=" + phrase), so phrase entries are keyed by
                        // their unencoded URL.
                        streamUrl = HttpUtility.UrlDecode(streamUrl);
                        StreamItem s;
                        if (streams.ContainsKey(streamUrl))
                        {
                            s = streams[streamUrl];
                        }
                        else
                        {
                            // Phrase entries have no image, an empty description and type
                            // "phrase", and their notification flag is always false.
                            s = new StreamItem(streamUrl, null, search.Phrase, string.Empty, "phrase", false, new FeedInfo[0]);
                            streams.Add(streamUrl, s);
                        }

                        s.Feeds = s.Feeds.Union(new[] { new FeedInfo(search.Phrase, primaryUrl) }).ToArray();
                    }
                }
            }

            // Entries from all sources come back ordered by Name, whatever order they were added
            // in.
            return new GetStreamListResponse()
            {
                Streams = streams.Values.OrderBy(x => x.Name).ToArray()
            };
        }

        /// <summary>
        /// Counts activities newer than the after value. The source is chosen in this order: a
        /// custom feed view, when feedview-id parses as a GUID; the caller's own subscriptions,
        /// when the caller is this stream; otherwise the stream's primary feed filter.
        /// </summary>
        [RestOperation("GET", "/{stream-id}/activities/pending?after={after}&feedViewId={feedview-id}")]
        public GetPendingActivitiesCountResponse GetPendingActivitiesCount()
        {
            // resolve URI stream ID
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                // get stream object
                var stream = getEntity(streamId);
                var after = RestContext.Parameters["after"];

                long newActivities;

                Guid? feedViewId = null;
                // A feedview-id that is present but not a valid GUID is silently ignored, and the
                // count falls through to the other two sources.
                if (RestContext.Parameters["feedview-id"] != null)
                {
                    var feedviewIdString = RestContext.Parameters["feedview-id"];
                    Guid parsedFeedViewId;
                    if (Guid.TryParse(feedviewIdString, out parsedFeedViewId))
                    {
                        feedViewId = parsedFeedViewId;
                    }
                }

                if (feedViewId.HasValue)
                {
                    // Get new activities for a Custom Feed
                    newActivities = this.Backend.Activities.CountNewActivitiesFromFeedView(feedViewId.Value, after);
                }
                else if (PulseContext.Current.SecurityContext.Is(stream))
                {
                    // get activities based on my subscriptions and my feed filters
                    var account = (Account)this.Backend.Feeds.GetStreamByFeed(stream);
                    newActivities = this.Backend.Activities.CountNewActivitiesFromSubscriptions(account, after);
                }
                else
                {
                    // access other user's, non-group, non-tag streams.
                    var feed = this.Backend.Feeds.GetPrimaryFeedFilter(stream);
                    newActivities = this.Backend.Activities.CountNewActivitiesForFeedFilter(feed, after);
                }

                // The backend count is a long and is narrowed to int for the response.
                return new GetPendingActivitiesCountResponse((int)newActivities);
            }

            // Reached only when the stream id does not resolve.
            Abort.NotFound();
            return null;
        }

        [RestOperation("GET", "/{stream-id}/activities?after={after}&before={before}&view={view}&filter={filter}&taskfilter={taskfilter}")]
        public GetRecentActivitiesResponse GetRecentActivities()
        {
            // Hack until we remove share/ask/task/give kudos buttons from homepage and move all activities
            // from system/question/all to /streams/questions
            if (string.Compare(RestContext.Parameters["stream-id"], "questions", ignoreCase: true) == 0)
            {
                // The special id "questions", matched case-insensitively, is routed before id
                // resolution. Question activities therefore never reach resolveEntityId.
                return getQuestionActivities();
            }
        
            // resolve URI stream ID
            Guid streamId;
            var view = "";
            var taskfilterstring = "";
            if(RestContext.Parameters["taskfilter"] != null)
            {
                taskfilterstring = RestContext.Parameters["taskfilter"];
            }
            TaskFilter taskFilter;
            // When taskfilter is missing or not a TaskFilter name, Enum.TryParse fails and leaves
            // taskFilter at the enum's default value. The raw string is still echoed in the paging
            // links.
            Enum.TryParse(taskfilterstring, true, out taskFilter);

            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                IFeed stream = getEntity(streamId);
                var before = RestContext.Parameters["before"];
                var after = RestContext.Parameters["after"];
                // The before value is a page index, not a key. Convert.ToInt32 turns a missing
                // value into 0, which is the newest page, and throws FormatException on
                // non-numeric text.
                int max = Convert.ToInt32(before);
                
                ActivityFilter activityfiltertype;
                // A missing or unknown filter falls back to ActivityFilter.All.
                if (!Enum.TryParse<ActivityFilter>(RestContext.Parameters["filter"], ignoreCase: true, result: out activityfiltertype))
                {
                    activityfiltertype = ActivityFilter.All;
                }
                
                // get activities based on my subscriptions and my feed filters
                Pulse.ActivitySet activities = null;

                // When callers read their own stream, the view value picks the source, with
                // "timeline" as the default. Other streams are read from their list or primary
                // feed filter instead.
                if (PulseContext.Current.SecurityContext.Is(stream))
                {
                    if (string.IsNullOrWhiteSpace(RestContext.Parameters["view"]))
                    {
                        view = "timeline";
                    }
                    else
                    {
                        view = RestContext.Parameters["view"];
                    }

                    if (string.Compare(view, "personal", ignoreCase: true) == 0)
                    {
                        // The "personal" view lists the caller's own activities from subscriptions
                        // and does not use the stream object.
                        activities = this.Backend.Activities.Cache.ListMyActivitiesFromSubscriptions(activityfiltertype, QuestionsActivityView.Recent, taskFilter, max);
                    }
                    else if (string.Compare(view, "timeline", ignoreCase: true) == 0)
                    {
                        activities = this.Backend.Activities.Cache.ListFeedActivities(PulseContext.Current.FeedContext.MyFeed, activityfiltertype, QuestionsActivityView.Recent, taskFilter, max);
                    }
                    else if (string.Compare(view, "mentions", ignoreCase: true) == 0)
                    {
                        var account = (Account)this.Backend.Feeds.GetStreamByFeed(stream);
                        // Mentions are loaded for the account behind the stream feed, which is the
                        // caller here because of the Is check above.
                        activities = this.Backend.Activities.Cache.ListActivitiesFromMentions(account, activityfiltertype, taskFilter, max);
                    }
                    else if (string.Compare(view, "topnews", ignoreCase: true) == 0)
                    {
                        // show top news stories.
                        activities = this.Backend.Activities.Cache.ListActivitiesFromTopNews();
                    }
                    else if (string.Compare(view, "readLater", ignoreCase: true) == 0)
                    {
                        // show read later stories.
                        var feed = this.Backend.Feeds.GetFeedFilter(stream, FeedType.GeneratedSaveForLater);
                        // The read-later view reads the stream's generated save-for-later feed
                        // filter with the same paging and filters as the timeline.
                        activities = this.Backend.Activities.Cache.ListFeedActivities(feed, activityfiltertype, QuestionsActivityView.Recent, taskFilter, max);
                    }
                    else
                    {
                        Guid feedViewId;
                        // Any other view value is treated as a custom feed view id. Text that is
                        // not a GUID leaves activities null, and the request ends as not found
                        // below.
                        if (Guid.TryParse(view, out feedViewId))
                        {
                            // The feed view must exist (not found otherwise) and must belong to
                            // the caller (forbidden otherwise) before its activities are listed.
                            // It is then loaded again for the listing call.
                            if(this.Backend.Feeds.GetFeedView(feedViewId) == null)
                            {
                                Abort.NotFound();
                                return null;
                            }
                            if(this.Backend.Feeds.AccountHasFeedView(PulseContext.Current.SecurityContext.Account.Id, feedViewId) == false)
                            {
                                Abort.Forbidden();
                                return null;
                            }

                            var customFeedView = this.Backend.Feeds.GetFeedView(feedViewId);
                            activities = this.Backend.Activities.Cache.ListActivitiesFromFeedView(customFeedView, activityfiltertype, taskFilter, max);
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Tag entities are read through their list summary. All other streams use
                        // their primary feed filter.
                        if (stream.EntityTypeId == Pulse.Data.DatabaseConstants.EntityTypes.Tag)
                        {
                            var list = this.Backend.Feeds.GetStreamByFeed(stream);
                            activities = this.Backend.Activities.Cache.ListListActivities((ListSummary)list, activityfiltertype, QuestionsActivityView.Recent, taskFilter, max);
                        }
                        else
                        {
                            // access other user's, non-group, non-tag streams.
                            var feed = this.Backend.Feeds.GetPrimaryFeedFilter(stream);
                            activities = this.Backend.Activities.Cache.ListFeedActivities(feed, activityfiltertype, QuestionsActivityView.Recent, taskFilter, max);
                        }
                    }
                    catch (Nordetra.Data.ItemNotFoundException)
                    {
                        // Backend lookup and permission exceptions are turned into the matching
                        // HTTP aborts, so each one gets its own status instead of an unhandled
                        // error.
                        Abort.NotFound();
                        return null;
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

                // A null set means no branch produced activities, and the request ends as not
                // found.
                if (activities != null)
                {
                    // get the data for serializable formats
                    var activityItems = this.getActivities(activities.Activities);
                    var streamUrl = createUrl("/" + streamId);

                    // serialize and return response
                    var resp = new GetRecentActivitiesResponse();
                    resp.Activities = activityItems;
                    resp.Paging = new TimelinePaging();
                    resp.Stream = new StreamSummary(streamUrl);
                    // Paging moves the page index by one and carries over the raw view, filter and
                    // taskfilter values. For example, before=2 gives an Older link with before=3
                    // and a Newer link with before=1. When max is 0 (no before, or before=0), the
                    // Newer link is null.
                    resp.Paging.Older = streamUrl + "/activities?before=" + (max+1) + "&view=" + RestContext.Parameters["view"] + "&filter=" + activityfiltertype + "&taskfilter=" + taskfilterstring;
                    resp.Paging.Newer = max == 0 ? null : streamUrl + "/activities?before=" + (max-1) + "&view=" + RestContext.Parameters["view"] + "&filter=" + activityfiltertype + "&taskfilter=" + taskfilterstring;
                    return resp;
                }
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation("GET", "/{stream-id}/notifications?after={after}&before={before}&type={filter}")]
        public GetNotificationsResponse GetNotifications()
        {
            // Check access to edit this stream
            if (PulseContext.Current == null || PulseContext.Current.SecurityContext == null || PulseContext.Current.SecurityContext.Account == null)
            {
                Abort.AccessDenied();
                return null;
            }

            // resolve URI stream ID
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                IFeed stream = getEntity(streamId);
                // Notifications can only be read from the caller's own stream. Any other stream id
                // is forbidden.
                if (!PulseContext.Current.SecurityContext.Is(stream))
                {
                    Abort.Forbidden();
                    return null;
                }

                var before = RestContext.Parameters["before"];
                var after = RestContext.Parameters["after"];

                // Without before, the page starts after the after key. With before, it steps
                // backwards from that key. The type value, exposed here as filter and defaulting
                // to "All", is parsed case-insensitively, and Enum.Parse throws ArgumentException
                // for a name that is not a NotificationFilter.
                var unreadNotifications = before == null ?
                    this.Backend.Activities.ListRecentUnreadNotifications((NotificationFilter)Enum.Parse(typeof(NotificationFilter), RestContext.Parameters["filter"]?? "All", true), after, ActivityManager.PageSize) :
                    this.Backend.Activities.ListPreviousUnreadNotifications((NotificationFilter)Enum.Parse(typeof(NotificationFilter), RestContext.Parameters["filter"] ?? "All", true), before, ActivityManager.PageSize);

                if (unreadNotifications != null)
                {
                    var notifications = this.getNotifications(unreadNotifications.Notifications);
                    var streamUrl = createUrl("/" + streamId);

                    // serialize and return response
                    var resp = new GetNotificationsResponse();
                    resp.Notifications = notifications;
                    if(notifications.Count == 0 && before == null && after == null && RestContext.Parameters["filter"] == null)
                    {
                        // No unread notification at all: set this as 0 and not waste the query
                        resp.TotalUnread = 0;
                    }
                    else
                    {
                        // In every other case the total comes from the backend's unread
                        // notification count, which is not narrowed by the filter used for this
                        // page.
                        resp.TotalUnread = this.Backend.Activities.GetUnreadNotificationCount();
                    }
                    resp.Paging = new TimelinePaging();
                    resp.Stream = new StreamSummary(streamUrl);
                    if(unreadNotifications.PreviousResultKey != null)
                    {
                        // Older is only offered when the backend returned a previous key and a
                        // full page. A short page means no older entries remain. The type value is
                        // carried over only if it was given.
                        resp.Paging.Older = unreadNotifications.IsFullPage ? (streamUrl + "/notifications?before=" + unreadNotifications.PreviousResultKey + (RestContext.Parameters["filter"] != null ? "&type=" + RestContext.Parameters["filter"] : "")) : null;
                    }

                    if(unreadNotifications.NextResultKey != null)
                    {
                        // Newer is offered whenever a next key exists, with the same optional type
                        // value appended.
                        resp.Paging.Newer = streamUrl + "/notifications?after=" + unreadNotifications.NextResultKey + (RestContext.Parameters["filter"] != null ? "&type=" + RestContext.Parameters["filter"] : "");
                    }
                    return resp;
                }
            }


            // Reached when the stream id does not resolve or the backend returned no notification
            // set.
            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// Serves the "questions" pseudo-stream. It needs permission to view public content, maps
        /// the view value to a QuestionsActivityView, and pages by index like the timeline. Unlike
        /// the timeline, it sets no Stream summary.
        /// </summary>
        private GetRecentActivitiesResponse getQuestionActivities()
        {   
            if (PulseContext.Current.SecurityContext.CanViewPublicContent == false)
            {
                Abort.Forbidden();
                return null;
            }

            var before = RestContext.Parameters["before"];
            var after = RestContext.Parameters["after"];
            var type = RestContext.Parameters["view"];

            int max = 0;
            // Without before the page index stays 0, the newest page. A non-numeric value throws
            // FormatException from Convert.ToInt32.
            if (before != null)
            {
                max = Convert.ToInt32(before);
            }

            Pulse.ActivitySet activities = null;
            // A missing or blank view, or "recent", picks the recent list. The names are compared
            // ignoring case.
            if (string.IsNullOrWhiteSpace(type) || type.Equals("recent", StringComparison.InvariantCultureIgnoreCase))
            {
                activities = this.Backend.Activities.Cache.ListQuestionActivities(max, QuestionsActivityView.Recent);
            }
            else if (type.Equals("my", StringComparison.InvariantCultureIgnoreCase))
            {
                activities = this.Backend.Activities.Cache.ListQuestionActivities(max, QuestionsActivityView.My);
            }
            else if (type.Equals("unanswered", StringComparison.InvariantCultureIgnoreCase))
            {
                activities = this.Backend.Activities.Cache.ListQuestionActivities(max, QuestionsActivityView.Unanswered);
            }
            else if (type.Equals("uncategorized", StringComparison.InvariantCultureIgnoreCase))
            {
                activities = this.Backend.Activities.Cache.ListQuestionActivities(max, QuestionsActivityView.Uncategorized);
            }
            else if (type.Equals("followed", StringComparison.InvariantCultureIgnoreCase))
            {
                activities = this.Backend.Activities.Cache.ListQuestionActivities(max, QuestionsActivityView.Followed);
            }
            else
            {
                // A view name outside the five supported ones throws NotSupportedException instead
                // of returning not found.
                throw new NotSupportedException();
            }
                
            if(activities != null)
            {
                // get the data for serializable formats
                var activityItems = this.getActivities(activities.Activities);

                // serialize and return response
                var resp = new GetRecentActivitiesResponse();
                resp.Activities = activityItems;
                resp.Paging = new TimelinePaging();
                // Older is only offered after a full page, and Newer only when max is above 0. For
                // example, before=1 with a full page links to before=2 and before=0. Both links
                // point at /questions/activities with the original view text.
                resp.Paging.Older = activities.IsFullPage ? createUrl("/questions/activities?before=" + (max+1) + "&view=" + type) : null;
                resp.Paging.Newer = max == 0 ? null : createUrl("/questions/activities?before=" + (max-1) + "&view=" + type);
                return resp;
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation("GET", "/{stream-id}/activities/{activity-id}")]
        public GetActivityResponse GetActivity()
        {
            // Reads an activity by the default "activity-id" route value.
            return this.getActivityResponse();
        }
        
        /// <summary>
        /// Lists the users assigned to an activity. Each assignee's account is read as a
        /// UserAccount and turned into a UserInfo with trimmed names, avatar and profile URLs built
        /// from its feed id, and an active flag that is the inverse of Disabled. The stream id is
        /// not resolved or checked here.
        /// </summary>
        [RestOperation("GET", "/{stream-id}/activities/{activity-id}/assignment")]
        public GetActivityAssignmentResponse GetActivityAssignment()
        {
            Guid activityId;
            if (Guid.TryParse(RestContext.Parameters["activity-id"], out activityId))
            {
                var resp = new GetActivityAssignmentResponse();
                var assignedToUsers = new List<UserInfo>();

                var assignments = this.Backend.Activities.ListActivityAssignments(activityId);
                foreach (var assignment in assignments)
                {
                    UserAccount thisAccount = this.Backend.Accounts.GetAccount(assignment.AssignedToAccountId) as UserAccount;
                    assignedToUsers.Add(new UserInfo(thisAccount.FeedId.ToString(), thisAccount.FirstName.SafeTrim(), thisAccount.LastName.SafeTrim(), thisAccount.Title, thisAccount.Location, thisAccount.Department,
                        createUrl("/" + thisAccount.FeedId + "/avatar"), thisAccount.EmailAddress, 
                        thisAccount.Phone, thisAccount.Cell, createUrl("/" + thisAccount.FeedId), !thisAccount.Disabled));
                }

                resp.Users = assignedToUsers.ToArray();

                return resp;
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation("POST", "/{stream-id}/activities/{activity-id}/assignment")]
        public UpdateActivityAssignmentStatusResponse UpdateActivityAssignmentStatus(UpdateActivityAssignmentRequest request)
        {
            Guid activityId;
            if (Guid.TryParse(RestContext.Parameters["activity-id"], out activityId))
            {
                var resp = new UpdateActivityAssignmentStatusResponse();
                // Records the caller's accept or decline of the assignment on the activity, using
                // request.Accepted. The stream id in the route is not resolved.
                this.Backend.Activities.UpdateActivityAssignment(activityId, PulseContext.Current.SecurityContext.Account.Id, request.Accepted);
                return resp;
            }

            Abort.NotFound();
            return null;
        }


        /// <summary>
        /// REST API Operation for updating an activity.
        /// </summary>
        /// <param name="request">The status update request.</param>
        /// <returns>An <see cref="UpdateActivityResponse"/></returns>
        [RestOperation("POST", "/{stream-id}/activities/{activity-id}")]
        public UpdateActivityResponse UpdateActivity(StatusUpdateRequest request)
        {
            Guid streamId;          // resolve URI stream ID -- remains unchanged in activity update call
            // The stream must resolve, and the activity id must parse as a GUID, or the request
            // ends as not found. The activity's runtime type decides which request fields are
            // applied. Share-article activities take Text, Html and Title; question activities
            // take Text and Html; task activities go through the full task update below. Any other
            // activity type is forbidden.
            if (this.resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                var stream = getEntity(streamId);
                var feed = this.Backend.Feeds.GetPrimaryFeedFilter(stream);
                Guid activityId;    // resolve URI activity ID
                if (Guid.TryParse(RestContext.Parameters["activity-id"], out activityId))
                {
                    // get Activity object
                    try
                    {
                        var activity = this.Backend.Activities.GetSingleActivity(activityId);
                        if (activity is Pulse.ShareArticleActivity)
                        {
                            activity.Text = request.Text;
                            ((Pulse.ShareArticleActivity)activity).Html = request.Html;
                            ((Pulse.ShareArticleActivity)activity).Title = request.Title;
                            this.Backend.Activities.UpdateActivity(activity);
                        }
                        else if (activity is Pulse.QuestionActivity)
                        {
                            activity.Text = request.Text;
                            ((Pulse.QuestionActivity)activity).Html = request.Html;
                            this.Backend.Activities.UpdateActivity(activity);

                        }
                        else if (activity is Pulse.TaskActivity)
                        {
                            var taskActivity = activity as Pulse.TaskActivity;
                            // Only task activities pass Text and Title through rewriteRichText.
                            // The other types store the request text as it was sent.
                            taskActivity.Text = this.rewriteRichText(request.Text);
                            taskActivity.Title = this.rewriteRichText(request.Title);
                            // An empty or missing Due clears the due date, and anything else must
                            // be text DateTime.Parse accepts. Importance is parsed by exact,
                            // case-sensitive enum name, and "None" is used when no value is sent.
                            taskActivity.DueUtc = !String.IsNullOrEmpty(request.Due) ? DateTime.Parse(request.Due) : (DateTime?)null;
                            taskActivity.Importance = (Importance)Enum.Parse(typeof(Importance), request.Importance ?? "None");

                            // The prior completion time is kept so the backend task status is only
                            // updated when completion actually changes. An empty value or
                            // "pending" reopens the task. Any other value marks it complete, but
                            // only if it is not complete already, so the first completer and time
                            // are kept.
                            DateTime? completedUtc = taskActivity.CompletedUtc;
                            if (string.IsNullOrWhiteSpace(request.completed) || request.completed.Equals("pending", StringComparison.OrdinalIgnoreCase))
                            {
                                taskActivity.CompletedBy = null;
                                taskActivity.CompletedUtc = null;
                            }
                            else if(taskActivity.CompletedUtc.HasValue == false)
                            {
                                taskActivity.CompletedBy = this.Backend.Accounts.GetAccount(PulseContext.Current.SecurityContext.Account.Id);
                                taskActivity.CompletedUtc = DateTime.UtcNow;
                            }

                            // All backend writes for the task (status, assignments, subscriptions,
                            // tags and the activity itself) run inside the delegate passed to
                            // Retry.SnapshotTransaction.
                            Retry.SnapshotTransaction(() =>
                            {
                                if (taskActivity.CompletedUtc != completedUtc)
                                {
                                    // Sends the new completed flag only when the completion time
                                    // differs from the snapshot. For example, completing an open
                                    // task or reopening a completed one triggers the call, and
                                    // re-sending "completed" for a finished task does not.
                                    this.Backend.Activities.UpdateActivityTask(taskActivity.Id, PulseContext.Current.SecurityContext.Account.Id, taskActivity.CompletedUtc.HasValue);
                                }

                                //Delete all removed assignments
                                var assignedToAccounts = new List<Account>();
                                if (request.assignedTo != null)
                                {
                                    // Each distinct assignee URI is lowercased, and the text after
                                    // "/streams/" (9 characters long) is taken as a feed GUID. For
                                    // example, ".../streams/{guid}" yields that GUID. Text that is
                                    // not a GUID makes new Guid throw FormatException.
                                    foreach (string feedUri in request.assignedTo.Distinct())
                                    {
                                        var feedUritol = feedUri.ToLower();
                                        var feedindex = feedUritol.IndexOf("/streams/");
                                        var feedId = feedUritol.Substring(feedindex+9, feedUritol.Length - feedindex - 9);
                                        assignedToAccounts.Add(this.Backend.Accounts.GetAccountByFeed(new Guid(feedId)));
                                    }
                                }

                                // Existing assignments whose account is missing from the new list
                                // are deleted, and that user is unsubscribed from the activity.
                                // NoActionPulseException here only means there was no subscription
                                // to remove.
                                foreach (var activityAssignment in taskActivity.ActivityAssignments)
                                {
                                    if (!assignedToAccounts.Any(x => x.Id == activityAssignment.AssignedToAccount.Id))
                                    {
                                        this.Backend.Activities.DeleteActivityAssignment(activityAssignment.Id, taskActivity.Id, activityAssignment.AssignedToAccount);
                                        // Unsubscribe users removed from assignment list
                                        try
                                        {
                                            this.Backend.Activities.UnsubscribeFromActivity(activity.Id, activityAssignment.AssignedToAccount.Id);
                                        }
                                        catch (NoActionPulseException)
                                        {
                                            // No subscription to delete
                                        }
                                    }
                                }

                                // Subscribe new assignments
                                foreach (var account in assignedToAccounts)
                                {
                                    // Only accounts that are not already assigned are checked and
                                    // subscribed. On a user stream an assignee must be able to
                                    // view public content, and on a group stream an assignee needs
                                    // guest access to the group. A failure throws
                                    // ValidationPulseException, which is not caught by this
                                    // method's handlers.
                                    if (!taskActivity.ActivityAssignments.Any(x => x.AssignedToAccount.Id == account.Id))
                                    {
                                        if (stream.EntityTypeId == Pulse.Data.DatabaseConstants.EntityTypes.User)
                                        {
                                            if (!this.Backend.Accounts.CanViewPublicContent(account))
                                            {
                                                throw new ValidationPulseException("Cannot assign a customer (" + account.DisplayName + ") to this task.");
                                            }
                                        }
                                        else if (stream.EntityTypeId == Pulse.Data.DatabaseConstants.EntityTypes.Group)
                                        {
                                            if (!this.Backend.Feeds.CanAccess(AccessLevel.Guest, stream, account, false))
                                            {
                                                throw new ValidationPulseException("The user (" + account.DisplayName + ") does not have access to this group.");
                                            }
                                        }

                                        // Attempt to subscribe task editor
                                        try
                                        {
                                            // A DuplicateActionPulseException means the assignee
                                            // was already subscribed, so it is ignored.
                                            this.Backend.Activities.SubscribeToActivity(activity.Id, account.Id);
                                        }
                                        catch (DuplicateActionPulseException)
                                        {
                                            // Already subscribed
                                        }
                                    }
                                }

                                //Update all assignments
                                this.Backend.Activities.CreateActivityAssignments(taskActivity,
                                    PulseContext.Current.SecurityContext.Account, DateTime.UtcNow, assignedToAccounts);

                                // A null TagNames leaves the task's lists untouched, while an
                                // empty collection is still passed through to SetActivityLists.
                                if (request.TagNames != null)
                                {
                                    this.Backend.Activities.SetActivityLists(taskActivity, request.TagNames);
                                }

                                // The task entity is saved last, after its status and assignment
                                // changes have been written in the same delegate.
                                this.Backend.Activities.UpdateActivity(taskActivity);
                            });
                        }
                        else
                        {
                            Abort.Forbidden();
                            return null;
                        }

                        // Every handled activity type returns the same empty success response.
                        return new UpdateActivityResponse();
                    }
                    catch (ForbiddenPulseException)
                    {
                        // Permission exceptions from the load or update map to their HTTP status.
                        // Validation errors from the assignment checks are not caught here.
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

            // Reached when the stream does not resolve or the activity id is not a GUID.
            Abort.NotFound();
            return null;
        }

        [RestOperation("POST", "/{stream-id}/activities/{activity-id}/taskstatus")]
        public UpdateTaskActivityResponse UpdateTaskActivity(UpdateTaskActivityRequest request)
        {
            Guid activityId;          // resolve URI activity ID
            if (Guid.TryParse(RestContext.Parameters["activity-id"], out activityId))
            {
                // Sets the task's completion state for the caller directly from request.completed,
                // with no snapshot comparison and no check of the stream id.
                this.Backend.Activities.UpdateActivityTask(activityId, PulseContext.Current.SecurityContext.Account.Id, request.completed);
                return new UpdateTaskActivityResponse();
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation("GET", "/{stream-id}/activities/{activity-id}/comments/{comment-id}")]
        public GetActivityResponse GetCommentActivity()
        {
            // Comments are looked up by their own id through the shared reader, with the parent
            // activity id ignored.
            return this.getActivityResponse("comment-id");
        }

        [RestOperation("GET", "/{stream-id}/activities/{question-id}/answers/{answer-id}")]
        public GetActivityResponse GetAnswerActivity()
        {
            // Answers are read by answer-id, and the question-id segment is not used.
            return this.getActivityResponse("answer-id");
        }

        [RestOperation("GET", "/{stream-id}/activities/{question-id}/answers/{answer-id}/comments/{comment-id}")]
        public GetActivityResponse GetAnswerCommentActivity()
        {
            // The comment id alone identifies a comment on an answer, so the question and answer
            // segments are not read.
            return this.getActivityResponse("comment-id");
        }

        /// <summary>
        /// Requires the stream id to resolve, then reads the named route value as the activity id.
        /// The activity itself decides the returned Stream summary, which points at the feed the
        /// activity was posted to rather than the stream in the URL.
        /// </summary>
        private GetActivityResponse getActivityResponse(string activityIdParameterName = "activity-id")
        {
            // assert my access to this stream
            Guid streamId;
            if (this.resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                // get activity
                Guid activityId;
                // Comment and answer routes pass their own parameter name, so the same steps serve
                // every nesting level.
                if (Guid.TryParse(RestContext.Parameters[activityIdParameterName], out activityId))
                {
                    // get the activity with the given activity ID
                    var activity = this.getSingleActivityEnsureAccess(activityId);
                    if (activity != null)
                    {
                        // return serializable response
                        return new GetActivityResponse()
                        {
                            Activity = this.getActivity(activity),
                            Stream = new StreamSummary(createUrl("/" + activity.To.FeedId))
                        };
                    }
                }
            }

            // Also reached after getSingleActivityEnsureAccess has already aborted and returned
            // null.
            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// Same as getActivityResponse but without resolving stream-id. The feed routes use it, and
        /// their feed-id segment is not read.
        /// </summary>
        private GetActivityResponse getActivityForFeedResponse(string activityIdParameterName = "activity-id")
        {
            // get activity
            Guid activityId;
            if (Guid.TryParse(RestContext.Parameters[activityIdParameterName], out activityId))
            {
                // get the activity with the given activity ID
                var activity = this.getSingleActivityEnsureAccess(activityId);
                if (activity != null)
                {
                    // return serializable response
                    return new GetActivityResponse()
                    {
                        Activity = this.getActivity(activity),
                        Stream = new StreamSummary(createUrl("/" + activity.To.FeedId))
                    };
                }
            }

            Abort.NotFound();
            return null;
        }
        
        /// <summary>
        /// Loads one activity and checks that the caller has at least guest access to the entity of
        /// the feed it was posted to. It returns null after any abort, so callers treat null as the
        /// end of the request.
        /// </summary>
        private Pulse.Activity getSingleActivityEnsureAccess(Guid activityId)
        {
            try
            {
                var activity = this.Backend.Activities.GetSingleActivity(activityId);
                if (activity == null)
                {
                    Abort.NotFound();
                    return null;
                }

                // Access is judged on the activity's target feed, not on the stream named in the
                // route.
                var entity = getEntity(activity.To.FeedId);

                // Passes a null account to CanAccess, unlike UpdateActivity, which passes a
                // specific assignee account.
                if (!this.Backend.Feeds.CanAccess(AccessLevel.Guest, entity, null, false))
                {
                    Abort.Forbidden();
                    return null;
                }

                return activity;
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

        [RestOperation("GET", "/{stream-id}/feeds/{feed-id}/activities/{activity-id}")]
        public GetActivityResponse GetActivityForFeed()
        {
            // Reads an activity under a feed route by the default activity-id value.
            return this.getActivityForFeedResponse();
        }

        [RestOperation("GET", "/{stream-id}/feeds/{feed-id}/activities/{activity-id}/comments/{comment-id}")]
        public GetActivityResponse GetCommentActivityForFeed()
        {
            // Reads a comment under a feed route by its comment-id value alone.
            return this.getActivityForFeedResponse("comment-id");
        }
    }
}
