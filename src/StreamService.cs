/*
 * Serves the REST root entry point, notification clearing, and a stream lookup that describes a
 * user, system, page, tag or other feed. All of it uses the current Backend and the caller's
 * PulseContext security context. Stream ids from the route are resolved with resolveEntityId
 * before any work is done. GetStream chooses the response shape from the runtime type of the
 * stream entity. For users and pages it attaches a feed entry carrying the caller's allowed
 * actions and following lists, computed by getFeedActionsFor and getListFollowers.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Pulse.Apps.Tasks;

namespace Pulse.Services
{
    public partial class StreamService : RestService
    {
        public const int MaxImageSize = 2048;

        /// <summary>
        /// Reads the shared current backend on every access instead of holding a reference of its
        /// own.
        /// </summary>
        protected Backend Backend
        {
            get
            {
                return Pulse.Backend.Current;
            }
        }

	    private TextMentionsParser _textMentionsParser = new TextMentionsParser();

		/// <summary>
		/// Feature links are listed only when the caller can view public content; otherwise
		/// Features stays unset and only Version is filled. Most links are built under the caller's
		/// own feed id, while the questions and search links are global.
		/// </summary>
		[RestOperation(Method = "GET", UriTemplate = "/")]
		public GetRootResponse GetRoot()
		{
		    var response = new GetRootResponse();

		    if (PulseContext.Current.SecurityContext.CanViewPublicContent)
		    {
		        response.Features = new Feature[] {
                    new Feature("myProfile", "My Profile", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId)),
                    new Feature("myFeed", "My Feed", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/activities?view=personal")),
                    new Feature("subscriptions", "Following", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/subscriptions")),
                    new Feature("subscriptionsSystem", "Systems Following", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/subscriptions?type=system")),
                    new Feature("subscriptionsUser", "People Following", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/subscriptions?type=user")),
                    new Feature("subscriptionsPage", "Pages Following", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/subscriptions?type=page")),
                    new Feature("subscriptionsTag", "Tags Following", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/subscriptions?type=tag")),
                    new Feature("subscriptionsPhrase", "Phrases Following", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/subscriptions?type=phrase")),
                    new Feature("notifications", "Notifications", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/notifications")),
                    new Feature("conversations", "Conversations", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/messages?status=unread")),
                    new Feature("questions", "Questions", createUrl("/questions/activities")),
                    new Feature("views", "views", createUrl("/" + PulseContext.Current.SecurityContext.Account.FeedId + "/views")),
                    new Feature("peopleSearch", "People Search", createUrl("/search/users")),
                    new Feature("pagesSearch", "Pages Search", createUrl("/search/pages")),
                    new Feature("phraseSearch", "Phrase Search", createUrl("/search/phrases")),
                    new Feature("tagSearch", "Tag Search", createUrl("/search/tags")),
                    new Feature("systemSearch", "System Search", createUrl("/search/systems"))
                }; 
            }

		    // Version is the database version taken from settings, and it is returned to every
		    // caller.
		    response.Version = this.Backend.Settings.GetSettings().PulseDatabaseVersion.ToString();

	        return response;
		}

		/// <summary>
		/// Clears notifications only when the stream resolves to the caller's own entity. The
		/// backend call receives just the read flag and no stream id.
		/// </summary>
		[RestOperation(Method = "POST", UriTemplate = "/{stream-id}/notifications")]
		public ClearNotificationsResponse ClearNotifications(ClearNotificationsRequest request)
		{
		    Guid streamId;

		    if (this.resolveEntityId(this.RestContext.Parameters["stream-id"], out streamId))
		    {
		        // The stream is loaded with browse access before the ownership check.
		        IFeed stream = this.getEntity(streamId, AccessLevel.Browse);
                // Only update the notifications for the security context account
		        if (!PulseContext.Current.SecurityContext.Is(stream))
		        {
		            Abort.Forbidden();
		            return null;
		        }

                this.Backend.Activities.ClearNotifications(notificationsRead: request.IsRead);
            }
		    else
		    {
		        Abort.NotFound();
		        return null;
		    }

            return new ClearNotificationsResponse();
		}

		/// <summary>
		/// Here ownership is checked by comparing the resolved id with the caller's own feed id,
		/// without loading the stream. A notification-id that is not a GUID falls through to
		/// NotFound, as does a stream id that cannot be resolved.
		/// </summary>
		[RestOperation(Method = "POST", UriTemplate = "/{stream-id}/notifications/{notification-id}")]
		public ClearNotificationsResponse ClearNotification(ClearNotificationsRequest request)
		{
		    Guid streamId;

		    if (this.resolveEntityId(this.RestContext.Parameters["stream-id"], out streamId))
		    {
                // Only update the notifications for the security context account
		        if (streamId != PulseContext.Current.FeedContext.MyFeed.FeedId)
		        {
		            Abort.Forbidden();
		            return null;
		        }

		        Guid notificationId;
		        if (Guid.TryParse(this.RestContext.Parameters["notification-id"], out notificationId))
		        {
		            try
		            {
		                this.Backend.Activities.ClearNotification(notificationId, request.IsRead);
		            }
		            catch (NotFoundPulseException ex)
		            {
		                // A backend NotFoundPulseException is rethrown as an HTTP 404 that carries
		                // the same message.
		                throw this.CreateException(ex.Message, HttpStatusCode.NotFound, ex);
		            }
		            return new ClearNotificationsResponse();
		        }
		    }

		    Abort.NotFound();
		    return null;
		}

		/// <summary>
		/// Loads the stream with browse access, fetches the stream entity for its feed, and fills
		/// the response according to the entity's runtime type. The type tests run from specific
		/// types down to IFeed, so their order decides the shape whenever an entity matches more
		/// than one. An entity that matches none returns a response with no Type and an empty Feeds
		/// array.
		/// </summary>
		[RestOperation(Method = "GET", UriTemplate = "/{stream-id}", Priority = -1)]
		public GetStreamResponse GetStream()
		{
			Guid guid;

			if (this.resolveEntityId(this.RestContext.Parameters["stream-id"], out guid))
			{
			    var feed = this.getEntity(guid, AccessLevel.Browse);

				GetStreamResponse response = new GetStreamResponse();
			    List<StreamFeed> feeds = new List<StreamFeed>();

                var myEntity = this.Backend.Feeds.GetStreamByFeed(feed.FeedId);

                if (myEntity is UserAccount)
                {
                    var account = (UserAccount) myEntity;

                    response.Type = "user";
                    response.Id = account.FeedId.ToString();
                    response.Url = createUrl("/" + account.FeedId);
                    response.Name = account.DisplayName;
                    response.FirstName = account.FirstName;
                    response.LastName = account.LastName;
                    response.Title = account.Title;
                    response.Location = account.Location;
                    response.EmailAddress = account.EmailAddress;
                    response.Image = createUrl("/" + account.FeedId + "/avatar");
                    response.Cell = account.Cell;
                    response.Phone = account.Phone;

                    // For users, the public flag comes from the feed, while the actions come from
                    // the account-specific overload and the followers from the primary account
                    // feed filter.
                    var accountFeedFilter = this.Backend.Feeds.GetPrimaryAccountFeedFilter(account);

                    feeds.Add(new StreamFeed(feed.Name, createUrl("/" + account.FeedId + "/activities"),
                                              this.Backend.Feeds.IsPublic(feed), getFeedActionsFor(account), getListFollowers(accountFeedFilter)));
                }
                else if (myEntity is SystemAccount)
                {
                    var account = (SystemAccount)myEntity;

                    response.Type = "system";
                    response.Id = account.FeedId.ToString();
                    response.Url = createUrl("/" + account.FeedId);
                    response.Name = account.DisplayName;
                    response.Description = account.Description;
                    response.Image = createUrl("/" + account.FeedId + "/avatar");

                }
                else if (myEntity is PageSummary)
                {
                    var account = (PageSummary)myEntity;

                    response.Type = "page";
                    response.Id = account.FeedId.ToString();
                    response.Url = createUrl("/" + account.FeedId);
                    response.Name = account.Name;
                    response.Description = account.Description;
                    response.Image = createUrl("/" + account.FeedId + "/avatar");
                    response.IsBrowsable = account.IsBrowsable;
                    response.ExternalAccessLevel = account.ExternalAccessLevel.ToString();
                    response.ExternalUrl = feed.Url;
                    response.ExternalKey = feed.ExternalKey;

                    // For pages, the public flag, the actions and the followers all come from the
                    // primary page feed filter.
                    var pageFeedFilter = this.Backend.Feeds.GetPrimaryPageFeedFilter(account);

                    feeds.Add(new StreamFeed(feed.Name, createUrl("/" + account.FeedId + "/activities"),
                                              this.Backend.Feeds.IsPublic(pageFeedFilter), getFeedActionsFor(pageFeedFilter), getListFollowers(pageFeedFilter)));

                }
                else if (myEntity is ListSummary)
                {
                    var account = (ListSummary)myEntity;

                    response.Type = "tag";
                    response.Id = account.FeedId.ToString();
                    response.Url = createUrl("/" + account.FeedId);
                    response.Name = account.Name;
                    response.Description = account.Description;
                    response.Image = createUrl("/" + account.FeedId + "/avatar");

                    // Tag feeds, like the generic feeds below, are always marked public and get no
                    // actions or follower lists.
                    feeds.Add(new StreamFeed(account.Name, createUrl("/" + account.FeedId + "/activities"), true));
                }
                else if (myEntity is IFeed)
                {
                    var account = (IFeed) myEntity;

                    // The response type is the entity type's code instead of a fixed string.
                    var entityType = Pulse.Backend.Current.Feeds.GetEntityType(account);

                    response.Type = entityType.Code;
                    response.Id = account.FeedId.ToString();
                    response.Url = createUrl("/" + account.FeedId);
                    response.Name = account.Name;
                    response.Image = createUrl("/" + account.FeedId + "/avatar");
                    response.ExternalUrl = account.Url;
                    response.ExternalKey = account.ExternalKey;

                    feeds.Add(new StreamFeed(account.Name, createUrl("/" + account.FeedId + "/activities"), true));
                }

				response.Feeds = feeds.ToArray();

                return response;
			}
			else
			{
				Abort.NotFound();

				return null;
			}
		}

        /// <summary>
        /// Returns the lists that follow the feed filter as name and URL pairs. ListSummaryComparer
        /// removes duplicate summaries before they are mapped.
        /// </summary>
        List[] getListFollowers(IFeedFilter feed)
        {
            var accumulator = new List<List>();

            foreach (var summary in this.Backend.Feeds.ListListFollowersForFeedFilter(feed.FeedFilterId).Distinct(new ListSummaryComparer()))
            {
                accumulator.Add(new List {Name = summary.Name, Url = createUrl("/" + summary.FeedId)});
            }

            return accumulator.ToArray();
        }

	    /// <summary>
	    /// View, edit and post come from the backend access checks at the Read, Update and Create
	    /// levels.
	    /// </summary>
	    FeedActions getFeedActionsFor(IFeedFilter feed)
	    {
	        var actions = new FeedActions();

	        actions.View.Allowed = Backend.Feeds.CanAccess(AccessLevel.Read, feed);
	        actions.Edit.Allowed = Backend.Feeds.CanAccess(AccessLevel.Update, feed);
	        actions.Post.Allowed = Backend.Feeds.CanAccess(AccessLevel.Create, feed);

            // if the user cannot view public content, limit permissions for any non-group feed
            if (!PulseContext.Current.SecurityContext.CanViewPublicContent)
            {
                var entitySummary = Backend.Feeds.GetFeed(feed.FeedId);

                //assign permissions only for groups
                if (!Data.DatabaseConstants.EntityTypes.Group.Equals(entitySummary.EntityTypeId))
                {
                    actions.View.Allowed = false;
                    actions.Edit.Allowed = false;
                    actions.Post.Allowed = false;
                }
            }

	        // Follow is computed after that restriction and is not affected by it.
	        actions.Follow.Allowed = Backend.Feeds.CanFollow(feed);

	        return actions;
	    }

        /// <summary>
        /// For a user stream, edit is allowed only on the caller's own profile. View and post
        /// depend on whether the profiled account can view public content. Follow also requires the
        /// parameterless CanViewPublicContent check to pass.
        /// </summary>
        FeedActions getFeedActionsFor(UserAccount account)
	    {
	        var canViewPublicContent = Pulse.Backend.Current.Accounts.CanViewPublicContent(account);
	        return new FeedActions { Edit = { Allowed = account.FeedId == PulseContext.Current.SecurityContext.Account.FeedId },
	                                 Follow = { Allowed = canViewPublicContent && Pulse.Backend.Current.Accounts.CanViewPublicContent() },
                                     Post = { Allowed = canViewPublicContent },
                                     View = { Allowed = canViewPublicContent }
	                                };
	    }
	}
}
