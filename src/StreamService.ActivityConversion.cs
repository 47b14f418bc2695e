/*
 * Converts backend Pulse objects (activities, notifications, accounts and access lists) into the
 * REST service's response types, and exposes GET routes for likes, answers and answer comments
 * inside a feed. getActivity does most of the work. It picks fields by the activity's runtime
 * type, builds URLs with createUrl under the target feed's /activities resource, and calls itself
 * for a shared parent. getNotification, getActivities and getReplacements all call getActivity, so
 * a notification or file mention costs a full activity conversion. getAccess resolves account and
 * group access entries into an Access object, looking each principal up by Guid or by external
 * key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using Pulse;
using Pulse.Data;
using Pulse.Licensing;

namespace Pulse.Services
{
    public partial class StreamService : RestService
    {
        /// <summary>
        /// Each route handler passes getActivityForFeedResponse the name of the placeholder that
        /// identifies the requested item, which is the route's final segment.
        /// </summary>
        [RestOperation("GET", "/{stream-id}/feeds/{feed-id}/activities/{activity-id}/likes/{like-id}", 0, AppPermission.None)]
        public GetActivityResponse GetLikeActivityForFeed()
        {
            return getActivityForFeedResponse("like-id");
        }

        /// <summary>
        /// The question id comes first in this route, but only "answer-id" is handed on as the item
        /// to fetch.
        /// </summary>
        [RestOperation("GET", "/{stream-id}/feeds/{feed-id}/activities/{question-id}/answers/{answer-id}", 0, AppPermission.None)]
        public GetActivityResponse GetAnswerActivityForFeed()
        {
            return getActivityForFeedResponse("answer-id");
        }

        [RestOperation("GET", "/{stream-id}/feeds/{feed-id}/activities/{question-id}/answers/{answer-id}/comments/{comment-id}", 0, AppPermission.None)]
        public GetActivityResponse GetAnswerCommentActivityForFeed()
        {
            return getActivityForFeedResponse("comment-id");
        }

        /// <summary>
        /// Likes on an answer use the same "like-id" placeholder as likes on a top-level activity.
        /// The two routes differ only in the path above it.
        /// </summary>
        [RestOperation("GET", "/{stream-id}/feeds/{feed-id}/activities/{question-id}/answers/{answer-id}/likes/{like-id}", 0, AppPermission.None)]
        public GetActivityResponse GetAnswerLikeActivityForFeed()
        {
            return getActivityForFeedResponse("like-id");
        }
        
        /// <summary>
        /// A null security yields a null Access rather than an empty one. A null AccountAccess or
        /// GroupAccess array counts as empty, so the other list can still be given alone.
        /// </summary>
        private Access getAccess(Security security)
        {
            if (security == null)
                return null;

            // Any exception raised while building the list is replaced by one generic error, so
            // callers cannot tell a malformed id from a failed lookup. An example is the
            // FormatException from new Guid in getPrincipalAccess.
            try
            {
                // Union merges account and group entries and drops duplicates. The Where step
                // removes principals that could not be found, since getPrincipalAccess returns
                // null for those.
                return new Access((security.AccountAccess ?? new PrincipalAccessInfo[0]).Select(x => getAccountAccess(x))
                                      .Union((security.GroupAccess ?? new PrincipalAccessInfo[0]).Select(x => getGroupAccess(x)))
                                      .Where(x => x != null));
            }
            catch (Exception)
            {
                throw CreateException("An invalid account or group was specified");
            }
        }

        private PrincipalAccess getAccountAccess(PrincipalAccessInfo info)
        {
            // Account ids here are looked up as feed ids through GetAccountByFeed. External keys
            // are matched on "AccountProvider/Id" across any authentication provider.
            return getPrincipalAccess(info, x => Backend.Accounts.GetAccountByFeed(x), x => Backend.Accounts.GetLinkedAccount("AccountProvider/Id", x, DatabaseConstants.AuthenticationProviders.Any));
        }

        private PrincipalAccess getGroupAccess(PrincipalAccessInfo info)
        {
            // The group counterpart of getAccountAccess: the same Guid-or-external-key choice,
            // using the group lookups.
            return getPrincipalAccess(info, x => Backend.Accounts.GetGroup(x), x => Backend.Accounts.GetLinkedGroup("AccountProvider/Id", x, DatabaseConstants.AuthenticationProviders.Any));
        }

        private PrincipalAccess getPrincipalAccess(PrincipalAccessInfo info, Func<Guid, IPulsePrincipal> getById, Func<string, IPulsePrincipal> getByExternalKey)
        {
            // A blank Id switches the lookup to ExternalKey. A non-blank Id must parse as a Guid,
            // otherwise new Guid throws, and getAccess turns that into its generic error.
            var principal = String.IsNullOrWhiteSpace(info.Id) ? getByExternalKey(info.ExternalKey) : getById(new Guid(info.Id));
            // An unresolved principal gives null rather than an exception, and getAccess filters
            // it out.
            if (principal != null)
                return new PrincipalAccess(principal, info.Role);

            return null;
        }

        private NotificationSet getNotifications(IEnumerable<Pulse.Notification> notifications)
        {
            // Every notification is added, one per input item, with no filtering. An empty input
            // gives an empty set.
            var set = new NotificationSet();
            foreach (var notification in notifications)
                set.Add(getNotification(notification));
            return set;
        }

        private Notification getNotification(Pulse.Notification notification)
        {
            // The notification URL is always built under the current user's own feed
            // (PulseContext.Current.FeedContext.MyFeed), not the feed of the activity or actor.
            // The reference needs only the activity's Url, yet it still runs the whole getActivity
            // conversion, including its backend feed lookup.
            return new Notification(createUrl("/" + PulseContext.Current.FeedContext.MyFeed.FeedId + "/notifications/" + notification.Id), notification.Text, notification.IsRead,
                                    notification.Activity == null ? null : new NotificationReference(getActivity(notification.Activity).Url), notification.CreatedUtc,
                                    notification.Actor == null ? null : createUrl("/" + notification.Actor.FeedId + "/avatar"));
        }

        private ActivitySet getActivities(IEnumerable<Pulse.Activity> activities)
        {            
            var set = new ActivitySet();
            // Converted activities that come back null are skipped, so the set can be shorter than
            // the input.
            foreach(var act in activities.Select(getActivity).Where(act=>act!=null))
                set.Add(act);
            return set;
        }

        private ActivitySummarySet getActivitySummaries(IEnumerable<Pulse.ActivitySummary> activities)
        {            
            var set = new ActivitySummarySet();
            // Same pattern as getActivities, using getActivitySummary for each item and dropping
            // nulls.
            foreach (var act in activities.Select(getActivitySummary).Where(act => act != null))
                set.Add(act);
            return set;
        }

        private Author getAuthor(Account account)
        {
            // A null account gives a null Author, so comment and like lists can hold null entries
            // when a poster is missing.
            if (account == null)
                return null;
            // SystemAccount instances get the "system" route and every other account gets "user".
            // For feed F the URLs are "/F" and "/F/avatar".
            return new Author(account.FeedId.ToString(), account is SystemAccount ? "system" : "user",createUrl("/" + account.FeedId),account.DisplayName,createUrl("/" + account.FeedId + "/avatar"));
        }

        private Activity getActivity(Pulse.Activity activity)
        {
            // These fields stay null unless a type branch below sets them. The first if-chain
            // fills only the media-related fields, and the second chain fills the text and
            // type-specific fields.
            string status = null, avatarUrl = null, mediaUrl = null, name = null, description = null;

            if (activity is ShareLinkActivity)
            {
                var link = activity as ShareLinkActivity;
                // ThumbnailId is nullable, so a link without a thumbnail keeps a null avatarUrl.
                if (link.ThumbnailId != null)
                    avatarUrl = createUrl("/" + activity.To.FeedId + "/thumbnails/" + link.ThumbnailId.Value);
                
                description = link.Description;
                name = link.Title;
                mediaUrl = link.LinkUrl;
            }
            else if (activity is ShareImageActivity)
            {
                // For images the same images URL serves as both avatar and media link.
                avatarUrl = mediaUrl = createUrl("/" + activity.To.FeedId + "/images/" + ((ShareImageActivity)activity).ImageId);
            }
            else if (activity is ShareFileActivity)
            {
                mediaUrl = createUrl("/" + activity.To.FeedId + "/files/" + ((ShareFileActivity)activity).FileId); 
                name = ((ShareFileActivity) activity).FileName;
            }
            else if (activity is ShareVideoActivity)
            {
                mediaUrl = createUrl("/" + activity.To.FeedId + "/videos/" + ((ShareVideoActivity)activity).VideoId);                
            }

            // Here the Author describes the target feed (activity.To), not the poster. The poster
            // is built separately from activity.PostedBy when the result is assembled.
            Author author = null;
            var feedResourceUrl = createUrl(String.Format("/{0}/activities", activity.To.FeedId));
            // Each conversion makes a backend call to fetch the target feed's entity type.
            // Recursive conversions, such as shared parents, repeat this call at every level.
            var feed = Backend.Feeds.GetFeed(activity.To.FeedId, null);
            // Maps the feed's entity type to a route name: User to "user", Group to "page", Tag to
            // "tag", System to "system", and any other type to "custom".
            var route = feed.EntityTypeId.Equals(DatabaseConstants.EntityTypes.User)
                            ? "user"
                            : feed.EntityTypeId.Equals(DatabaseConstants.EntityTypes.Group)
                                  ? "page"
                                  : feed.EntityTypeId.Equals(DatabaseConstants.EntityTypes.Tag)
                                        ? "tag"
                                        : feed.EntityTypeId.Equals(DatabaseConstants.EntityTypes.System)
                                              ? "system"
                                              : "custom";
            author = new Author(activity.To.FeedId.ToString(), route, createUrl(String.Format("/{0}", activity.To.FeedId)), activity.To.FeedName, createUrl(String.Format("/{0}/avatar", activity.To.FeedId)));

            var type = activity.ActivityType;

            // This is the default resource URL "<feedResourceUrl>/<id>". The like, comment and
            // answer branches below replace it with a nested URL.
            var url = String.Format("{0}/{1}", feedResourceUrl, activity.Id);
            // Counts stay null, not zero, for activity types that don't carry them.
            int? likes = null, comments = null, answers = null, votes = null, shares = null;
            string vote = null;
            var like_authors = new List<Author>();
            var comments_list = new List<Activity>();
            var answer_list = new List<Activity>();
            Activity parent = null;
            var listItems = new List<List>();
            var assignments = new List<ActivityAssignment>();

            // Likes, comments, shares and lists come only from TopLevelActivity. Other types
            // return empty arrays for these and null counts.
            if (activity is TopLevelActivity)
            {
                var top_level = (TopLevelActivity)activity;
                likes = top_level.TotalLikes;
                comments = top_level.TotalComments;
                // Shares is counted by enumeration, while likes and comments use the stored
                // totals. TotalComments can therefore differ from the number of comments listed
                // below.
                shares = top_level.Shares.Count();

                foreach (var like in top_level.Likes)
                {
                    like_authors.Add(getAuthor(like.PostedBy));
                }
                foreach (var comment in top_level.Comments)
                {
                    // Comment URLs nest under this activity's URL, for example
                    // "<feed>/activities/A/comments/C".
                    var comment_url = String.Format("{0}/comments/{1}", url, comment.Id);
                    var text = comment.Text;
                    var mentions = new List<Mention>();
                    var replacements = new List<Replacement>();
                    // addReplacements may rewrite text, and the rewritten text is what goes into
                    // the comment Activity.
                    addReplacements(replacements, mentions, ref text);
                    comments_list.Add(
                        new Activity(null, comment_url, "comment", text, null, null, null, null, null, null, null, null, null,
                                     getAuthor(comment.PostedBy), comment.PostedUtc, null,
                                     mentions.ToArray(), replacements.ToArray(), null, null, null, null, null, null, null, null)
                        );
                }
                // ListSummaryComparer removes duplicate list summaries, so each list appears once.
                foreach (var list in top_level.Lists.Distinct(new ListSummaryComparer()))
                {
                    listItems.Add(new List() { Name = list.Name, Url = createUrl("/" + list.FeedId) });
                }
            }

            string activityText = null, html = null, relatedObjectTitle = null, itemUrl = null;
            var activityReplacements = new List<Replacement>();
            // For these share types the text is used as is. Their media fields were already set by
            // the first if-chain.
            if (activity is StatusUpdateActivity || activity is ShareImageActivity || activity is ShareFileActivity || activity is ShareLinkActivity)
            {
                activityText = activity.Text;
            }
            else if (activity is ShareArticleActivity){
                activityText = activity.Text;
                html = ((ShareArticleActivity)activity).Html;
                relatedObjectTitle = ((ShareArticleActivity)activity).Title;
            }
            else if (activity is LikeActivity) {
                // A like carries empty text rather than null, so the final addReplacements call
                // still receives a string.
                activityText = "";
                // The parent is fetched from the backend so that the like's URL can be nested
                // under it. For an answer parent the URL also takes the parent question's id.
                var parentActivity = Backend.Activities.GetSingleActivity(((LikeActivity)activity).Parent.Id, false, null);
                if (parentActivity is AnswerActivity) {
                    // Example: feed resource ".../F/activities", question Q, answer A and like L
                    // give itemUrl ".../F/activities/Q/answers/A" and url
                    // ".../F/activities/Q/answers/A/likes/L". This matches the
                    // GetAnswerLikeActivityForFeed route.
                    itemUrl = String.Format("{0}/{1}/answers/{2}", feedResourceUrl, ((AnswerActivity)parentActivity).Parent.Id,
                                            parentActivity.Id);
				}
				else
				{
					itemUrl = String.Format("{0}/{1}", feedResourceUrl, parentActivity.Id);
				}
				url = String.Format("{0}/likes/{1}", itemUrl, activity.Id);
            }
            else if (activity is CommentActivity)
            {
                activityText = activity.Text;
                // Same parent lookup as for likes. The comment URL becomes
                // "<itemUrl>/comments/<id>", which matches the answer-comment route when the
                // parent is an answer.
                var parentActivity = Backend.Activities.GetSingleActivity(((CommentActivity)activity).Parent.Id, false, null);
                if (parentActivity is AnswerActivity) {
                    itemUrl = String.Format("{0}/{1}/answers/{2}", feedResourceUrl, ((AnswerActivity)parentActivity).Parent.Id,
                                            parentActivity.Id);
				}
				else
                {
                    itemUrl = String.Format("{0}/{1}", feedResourceUrl, parentActivity.Id);
				}
				url = String.Format("{0}/comments/{1}", itemUrl, activity.Id);
            }
            else if (activity is AnswerActivity)
            {
                var answer = (AnswerActivity)activity;
                activityText = activity.Text;
                // An answer's item URL is its parent question's URL, so url becomes
                // "<feed>/activities/Q/answers/A".
                itemUrl = String.Format("{0}/{1}", feedResourceUrl, answer.Parent.Id);
				url = String.Format("{0}/answers/{1}", itemUrl, activity.Id);
                votes = answer.TotalVotes;
                vote = voteToString(answer.CurrentAccountVote);
            }
            else if (activity is AccountRelatedActivity)
            {
                var relatedActivity = (AccountRelatedActivity)activity;
                // The type gains a space and the lower-cased enum name of the related-activity
                // kind. Clients therefore see a compound type string.
                type += " " + relatedActivity.AccountRelatedActivityType.ToString().ToLower();
                // When a referenced feed id is present, the link points to that specific feed of
                // the referenced account, "/<account feed>/feeds/<feed id>". Otherwise it points
                // to the account itself.
                if (relatedActivity.ReferencedFeedId != null)
                {
                    activityText = relatedActivity.AccountRelatedActivityType.ToString().ToLower() + " " + relatedActivity.ReferencedFeedName;
                    mediaUrl = createUrl("/" + relatedActivity.ReferencedAccount.FeedId + "/feeds/" + relatedActivity.ReferencedFeedId);
                    name = relatedActivity.ReferencedFeedName;
                }
                else
                {
                    activityText = relatedActivity.AccountRelatedActivityType.ToString().ToLower() + " " + relatedActivity.ReferencedAccount.DisplayName;
                    mediaUrl = createUrl("/" + relatedActivity.ReferencedAccount.FeedId);
                    name = relatedActivity.ReferencedAccount.DisplayName;
                }
                avatarUrl = createUrl("/" + relatedActivity.ReferencedAccount.FeedId + "/avatar");
            }
            else if(activity is CustomActivity)
            {
                var custom = (CustomActivity)activity;
                activityText = activity.Text;
                
                // Placeholders are found without regard to case. Each one found adds a Replacement
                // keyed on the placeholder text, and these entries are handed to addReplacements
                // with activityText at the end of the method.
                if(activityText.IndexOf("[PostedBy-DisplayName]",StringComparison.InvariantCultureIgnoreCase)>=0)
                    activityReplacements.Add(new Replacement("[PostedBy-DisplayName]", custom.PostedBy.DisplayName,
                                                      createUrl("/" + custom.PostedBy.FeedId), "user"));

                if (activityText.IndexOf("[ReferencedAccount-DisplayName]", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    activityReplacements.Add(new Replacement("[ReferencedAccount-DisplayName]", custom.ReferencedAccount.DisplayName,
                                                      createUrl("/" + custom.ReferencedAccount.FeedId), "user"));

                // [To-DisplayName] resolves to the target feed's author built above, not to a user
                // lookup, although it is still tagged "user".
                if (activityText.IndexOf("[To-DisplayName]", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    activityReplacements.Add(new Replacement("[To-DisplayName]", author.Name, author.Url, "user"));
            }
            else if (activity is PageRelatedActivity)
            {
                var relatedActivity = (PageRelatedActivity)activity;
                // Same compound-type pattern as the account branch, with the page's name and feed
                // used for the links.
                type += " " + relatedActivity.PageRelatedActivityType.ToString().ToLower();
                activityText = relatedActivity.PageRelatedActivityType.ToString().ToLower() + " " + relatedActivity.ReferencedPage.Name;
                name = relatedActivity.ReferencedPage.Name;
                mediaUrl = createUrl("/" + relatedActivity.ReferencedPage.FeedId);
                avatarUrl = createUrl("/" + relatedActivity.ReferencedPage.FeedId + "/avatar");
            }
            else if (activity is ListRelatedActivity)
            {
                var relatedActivity = (ListRelatedActivity)activity;
                type += " " + relatedActivity.ListRelatedActivityType.ToString().ToLower();
                activityText = relatedActivity.ListRelatedActivityType.ToString().ToLower() + " " + relatedActivity.ReferencedList.Name;
                name = relatedActivity.ReferencedList.Name;
                mediaUrl = createUrl("/" + relatedActivity.ReferencedList.FeedId);
                avatarUrl = createUrl("/" + relatedActivity.ReferencedList.FeedId + "/avatar");
            }
            else if (activity is BadgeRelatedActivity)
            {
                var relatedActivity = (BadgeRelatedActivity)activity;
                type += " " + relatedActivity.BadgeRelatedActivityType.ToString().ToLower();
                // Badge activities ignore activity.Text and build a fixed sentence from the badge
                // name.
                activityText = "was awarded the badge " + relatedActivity.Badge.Name;
                name = relatedActivity.Badge.Name;
            }
            else if (activity is QuestionActivity)
            {
                var question = (QuestionActivity)activity;
                activityText = activity.Text;
                html = question.Html;
                // answers holds the stored total, while answer_list holds only the answers
                // enumerated below, so the two can differ.
                answers = question.TotalAnswers;
                foreach (var answer in question.Answers)
                {
                    // Each answer URL nests under the question's url, and its comments nest one
                    // level further: "<question url>/answers/A/comments/C".
                    var answer_url = String.Format("{0}/answers/{1}", url, answer.Id);
                    var answer_like_authors = new List<Author>();
                    var answer_comments_list = new List<Activity>();
                    // Answer counts come from the stored totals, the same way top-level likes and
                    // comments do.
                    var answer_likes = answer.TotalLikes;
					var answer_comments = answer.TotalComments;
					var answer_votes = answer.TotalVotes;
					foreach (var like in answer.Likes)
                    {
                        answer_like_authors.Add(getAuthor(like.PostedBy));
                    }
                    // Answer comments go through the same mention and replacement pass as
                    // top-level comments.
                    foreach (var comment in answer.Comments)
                    {
                        var text = comment.Text;
                        var mentions = new List<Mention>();
                        var replacements = new List<Replacement>();
                        addReplacements(replacements, mentions, ref text);
                        answer_comments_list.Add(
                            new Activity(null, String.Format("{0}/comments/{1}", answer_url, comment.Id), "comment", text, null, null, null, null, null, null, null, null, null,
                                         getAuthor(comment.PostedBy), comment.PostedUtc, null,
                                         mentions.ToArray(), replacements.ToArray(), null, null, null, null, null, null, null, null)
                            );
                    }
					var answerText = answer.Text;
					var answerMentions = new List<Mention>();
					var answerReplacements = new List<Replacement>();
					// Answer text goes through the same mention and replacement pass as comments,
					// so the rewritten answerText is what is returned.
					addReplacements(answerReplacements, answerMentions, ref answerText);
                    // Each answer is returned as a nested Activity with its own likes, comments,
                    // vote total and the current account's vote.
                    answer_list.Add(
                        new Activity(null, answer_url, "answer", answerText, null, null, null, null, answer_likes, answer_like_authors.ToArray(), answer_comments,
                                     answer_comments_list.ToArray(), null, getAuthor(answer.PostedBy), answer.PostedUtc, null, answerMentions.ToArray(), answerReplacements.ToArray(), null,
                                     null, null, answer_votes, voteToString(answer.CurrentAccountVote), null, null, null)
                        );
                }
            }
            else if (activity is TaskActivity)
            {
                var task = (TaskActivity)activity;
                relatedObjectTitle = task.Title;
                description = task.Text;
                // Tasks replace ActivityType with the fixed type "task". The task text goes into
                // description and activityText stays null.
                type = "task";
                // Status depends only on CompletedUtc: null means "incomplete" and any value means
                // "complete".
                status = task.CompletedUtc == null ? "incomplete" : "complete";
                // Each assignment becomes an ActivityAssignment. When Accepted has no value it is
                // written as the text "null", so AcceptedIsSpecified records whether a real value
                // was present.
                foreach(var assignment in task.ActivityAssignments)
                {
                    assignments.Add
                    (
                        new ActivityAssignment
                        {
                            AcceptedIsSpecified = assignment.Accepted != null,
                            Accepted = assignment.Accepted == null ? "null" : assignment.Accepted.ToString().ToLower(),
                            To = new Author(assignment.AssignedToAccount.FeedId.ToString(), "user", createUrl("/" + assignment.AssignedToAccount.FeedId), assignment.AssignedToAccount.DisplayName, createUrl("/" + assignment.AssignedToAccount.FeedId + "/avatar")),
                            By = new Author(assignment.AssignedByAccount.FeedId.ToString(),"user",createUrl("/" + assignment.AssignedByAccount.FeedId), assignment.AssignedByAccount.DisplayName, createUrl("/" + assignment.AssignedByAccount.FeedId + "/avatar"))
                        }
                    );
                }
            }
            else if (activity is ShareVideoActivity)
            {
                // Video shares were given a mediaUrl in the first chain. Here they add their text
                // and file name.
                var share = (ShareVideoActivity)activity;
                activityText = activity.Text;
                name = share.FileName;
            }
            else if (activity is ShareActivity)
            {
                // This branch comes after ShareVideoActivity, and the first matching branch wins,
                // so a type matching both takes the video branch. The shared parent is converted
                // recursively, with another feed lookup.
                var share = (ShareActivity)activity;
                activityText = activity.Text;
                parent = getActivity(share.Parent);
            }

			// Mentions start empty and are filled only through addReplacements. The replacements
			// list already holds any custom-activity placeholders.
			var activityMentions = new List<Mention>();
			addReplacements(activityReplacements, activityMentions, ref activityText);
			// Feed info is attached last and uses the target feed's name and its /activities URL.
			author.Feed = new FeedInfo(author.Name, feedResourceUrl);
			
			// The returned Activity combines the target-feed author, the possibly nested url, the
			// per-type fields and the poster built from PostedBy.
			return new Pulse.Services.Activity(author, url, type, activityText, html, relatedObjectTitle, avatarUrl, mediaUrl, name,
				description, likes, like_authors.ToArray(), comments, comments_list.ToArray(), answer_list.ToArray(),
				getAuthor(activity.PostedBy), activity.PostedUtc, itemUrl, activityMentions.ToArray(), activityReplacements.ToArray(), listItems.ToArray(), assignments.ToArray(), answers, votes, vote, status, parent, shares);
        }

        private Mention[] getMentions(string text)
        {
            var mentions = new List<Mention>();
            // Returns an empty array when getAcceptVersion reports a major version of 2 or higher,
            // or when the text is null. Only older clients get mentions this way.
            if (getAcceptVersion().Major >= 2 || text == null) return mentions.ToArray();

            var parser = new TextMentionsParser();
            foreach (var mention in parser.GetMentions(text))
            {
                // Repeated mentions of the same text are kept once, and the first occurrence wins.
                if(mentions.Any(x=>x.Text==mention.Text)) 
                    continue;
                // Only mentions that resolve to an account are kept. Unresolved text is silently
                // dropped.
                var account = TextMentionsParser.GetUserAccount(mention.Text, Backend.Accounts, false);
                if (account == null)
                    continue;
                mentions.Add(new Mention { Text = mention.Text, Name = account.DisplayName, Url = createUrl("/" + account.FeedId) });
            }
            return mentions.ToArray();
        }
        
        /// <summary>
        /// Unlike getMentions this has no version check, and it resolves mentions into typed
        /// replacements.
        /// </summary>
        private Replacement[] getReplacements(string text)
        {
            var replacements = new List<Replacement>();

            if (text == null) return replacements.ToArray();

            var parser = new TextMentionsParser();
            foreach (var mention in parser.GetMentions(text))
            {
                // Duplicate mention text is skipped, so each token yields at most one replacement.
                if (replacements.Any(x => x.Text == mention.Text))
                    continue;
                // Resolution tries an account, then a page, then a shared file activity. The first
                // match decides the Type ("user", "page" or "file"), and text matching none of
                // them is dropped.
                var account = TextMentionsParser.GetUserAccount(mention.Text, Backend.Accounts, false);
                if (account != null)
                    replacements.Add(new Replacement { Text = mention.Text, Name = account.DisplayName, Url = createUrl("/" + account.FeedId), Type = "user" });
                else
                {
                    var page = TextMentionsParser.GetPage(mention.Text, Backend.Feeds, true);
                    if (page != null)
                        replacements.Add(new Pulse.Services.Replacement { Text = mention.Text, Name = page.Name, Url = createUrl("/" + page.FeedId), Type = "page" });
                    else
                    {
                        // A matched file's URL comes from a full getActivity conversion of the
                        // file activity, so each file mention adds a feed lookup.
                        var file = TextMentionsParser.GetShareFileActivity(mention.Text, Backend.Activities, true);
                        if (file != null)
                            replacements.Add(new Replacement {Text = mention.Text, Name = file.FileName, Url = getActivity(file).Url, Type = "file"});
                    }
                }
            }
            return replacements.ToArray();
        }
    }
}
