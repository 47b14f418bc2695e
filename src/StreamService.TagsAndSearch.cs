/*
 * Attaches named lists (tags) to streams, feeds, activities and search phrases, marks activities
 * to read later, and serves searches over pages, lists, systems, phrases and questions. Most
 * endpoints first turn the route's stream-id into a feed guid through resolveEntityId, check
 * access on that entity, and then call the backend directly. The feed, stream and phrase tag
 * endpoints instead hand off to subscribeList. subscribeList works in a fixed order: it computes
 * which list memberships to add, change or remove, rejects the whole request if any affected list
 * can't be viewed, and only then writes everything inside one Retry.SnapshotTransaction call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

using Nordetra.Data;

using Pulse;
using Pulse.Data;

namespace Pulse.Services
{
	public partial class StreamService : RestService
	{
		#region REST methods

		/// <summary>
		/// Adds or removes one feed filter, phrase or activity on each requested list, where any of
		/// the three may be null. Lists that currently follow the feed or phrase but are absent
		/// from the request lose that membership whatever IsSubscribed says; activities get no such
		/// removal pass. Nothing is written until every touched list has passed the View check.
		/// </summary>
		private void subscribeList(SubscribeListRequest request, IFeedFilter feed = null, string phrase = null, Pulse.Activity activity = null)
		{
			// Before we go editing our stream list subscriptions, validate that any of the private lists the user has requested access to don't become visible
			// in the users lists due to this edit.  We really don't want people finding private list names from seeing themselves as a subscriber.

			List<string> requestListNames = new List<string>();					// Generate the new list of lists to subscribe or follow to, so we can detect new lists from any existing memberships
			// The single ListName goes in first, so it is kept when ListNames repeats it in
			// another casing.
			if (!String.IsNullOrWhiteSpace(request.ListName))
				requestListNames.Add(request.ListName);
			if (request.ListNames != null)
			{
				// Duplicates are dropped case-insensitively, so "News" and "news" give one entry.
				// The membership checks below compare names with ==, which is case-sensitive.
				foreach (string listName in request.ListNames)
					if (!String.IsNullOrWhiteSpace(listName))
						if (!requestListNames.Exists(x => x.Equals(listName, StringComparison.InvariantCultureIgnoreCase)))
							requestListNames.Add(listName);
			}
			
			List<string> addedTags = new List<string>();						// Track lists that we have to create
			List<ListDetail> removedTags = new List<ListDetail>();				// Track memberships that have been removed
			Dictionary<string, ListDetail> updatedTags = new Dictionary<string, ListDetail>();	// Track lists that we are going to update - Create all updated rows in one snapshot transaction.

			if (feed != null)
			{
				// Each list that follows this feed filter but isn't requested is reloaded in full
				// by name, stripped of the feed and queued in removedTags for saving later.
				var list = Backend.Feeds.ListListFollowersForFeedFilter(feed.FeedFilterId);
				foreach (var listSummary in list)
				{
					if (!requestListNames.Any(x => x == listSummary.Name))
					{
						var list2 = Pulse.Backend.Current.Feeds.GetListByName(listSummary.Name);
						list2.Feeds.RemoveAll(x => x.FeedFilterId == feed.FeedFilterId);
						removedTags.Add(list2);
					}
				}
			}

			if (!String.IsNullOrWhiteSpace(phrase))
			{
				// Same removal pass for the phrase, but lists are reloaded by id and searches are
				// matched case-insensitively with the current culture.
				var list = Backend.Feeds.ListListFollowersForPhrase(phrase);
				foreach (var ls in list)
				{
					if (!requestListNames.Any(x => x == ls.Name))
					{
						var l = Pulse.Backend.Current.Feeds.GetList(ls.Id);
						l.Searches.RemoveAll(x => x.Equals(phrase, StringComparison.CurrentCultureIgnoreCase));
						removedTags.Add(l);
					}
				}
			}

			// A requested list that doesn't exist is queued for creation only when subscribing, so
			// unsubscribing from an unknown name does nothing. For an existing list, each changed
			// membership records it once in updatedTags, keyed by the requested name, so it is
			// saved once however many memberships change.
			foreach (string listName in requestListNames)
			{
				var tag = Pulse.Backend.Current.Feeds.GetListByName(listName);
				if (tag == null)
				{
					if (request.IsSubscribed)
						addedTags.Add(listName);
				}
				else
				{
					// Change any feed memberships
					if (feed != null)
					{
						// This check and the one below are exact opposites, so at most one branch
						// runs per list.
						if (request.IsSubscribed)
						{
							if (!tag.Feeds.Any(x => x.FeedFilterId == feed.FeedFilterId))
							{
								tag.Feeds.Add(feed);
								if (!updatedTags.ContainsKey(listName))
									updatedTags.Add(listName, tag);
							}
						}
						if (!request.IsSubscribed)
						{
							if (tag.Feeds.Any(x => x.FeedFilterId == feed.FeedFilterId))
							{
								tag.Feeds.RemoveAll(x => x.FeedFilterId == feed.FeedFilterId);
								if (!updatedTags.ContainsKey(listName))
									updatedTags.Add(listName, tag);
							}
						}
					}
					
					// Change any activity memberships
					if (activity != null)
					{
						if (request.IsSubscribed)
						{
							if (!tag.Activities.Any(x => x == activity.Id))
							{
								tag.Activities.Add(activity.Id);
								if (!updatedTags.ContainsKey(listName))
									updatedTags.Add(listName, tag);
							}
						}
						if (!request.IsSubscribed)
						{
							if (tag.Activities.Any(x => x == activity.Id))
							{
								tag.Activities.RemoveAll(x => x == activity.Id);
								if (!updatedTags.ContainsKey(listName))
									updatedTags.Add(listName, tag);
							}
						}
					}

					// Change any search phrase memberships
					if (!String.IsNullOrWhiteSpace(phrase))
					{
						// The trimmed value is assigned back to phrase, so later lists and the
						// CreateList call see it trimmed. That only happens once some requested
						// list already exists.
						phrase = phrase.Trim();
						if (request.IsSubscribed)
						{
							if (!tag.Searches.Any(x => x.Equals(phrase, StringComparison.CurrentCultureIgnoreCase)))
							{
								tag.Searches.Add(phrase);
								if (!updatedTags.ContainsKey(listName))
									updatedTags.Add(listName, tag);
							}
						}
						else
						{
							if (tag.Searches.Any(x => x.Equals(phrase, StringComparison.CurrentCultureIgnoreCase)))
							{
								tag.Searches.RemoveAll(x => x.Equals(phrase, StringComparison.CurrentCultureIgnoreCase));
								if (!updatedTags.ContainsKey(listName))
									updatedTags.Add(listName, tag);
							}
						}
					}
				}
			}

			// Make sure we haven't introduced any secret or private tags
			List<string> forbiddenTags = new List<string>();

			// Both lists gaining and lists losing a membership need View access. Otherwise a
			// caller could learn of a private list by finding it among their own tags.
			foreach (var kvp in updatedTags)
				if (!Backend.Current.Feeds.CanAccess(AccessLevel.View, kvp.Value))
					forbiddenTags.Add(kvp.Key);
			
			foreach (var ld in removedTags)
				if (!Backend.Current.Feeds.CanAccess(AccessLevel.View, ld))
					forbiddenTags.Add(ld.Name);

			if (forbiddenTags.Count > 0)
			{
				// With forbidden lists "A" and "B" the message ends "[A] [B] ". The throw comes
				// before the transaction, so no part of the request is stored.
				StringBuilder sb = new StringBuilder("The following tags are marked private and you do not have access: ");
				foreach (string tag in forbiddenTags)
					sb.Append("[" + tag + "] ");
				throw new ValidationPulseException(sb.ToString());
			}

			// Finally, make all update in one trasnaction
			Retry.SnapshotTransaction(() =>
			{
				// New lists start with the same feed, phrase and activity as the request. They are
				// then opened to the AllUsers group at View level, inside the same transaction.
				if (addedTags.Count > 0)
				{
					// When an input is absent an empty list is passed rather than null.
					var feedIds = feed == null ? new List<Guid>() : new List<Guid> { feed.FeedFilterId };
					var phrases = phrase == null ? new List<string>() : new List<string> { phrase };
					var activities = activity == null ? new List<Pulse.Activity>() : new List<Pulse.Activity> { activity };
					foreach (string tagName in addedTags)
					{
						var c = Pulse.Backend.Current.Feeds.CreateList(tagName, null, feedIds, phrases, activities);
						Pulse.Backend.Current.Feeds.UpdateAccess(c, new Access(new List<PrincipalAccess> { new PrincipalAccess(Backend.Accounts.GetGroup(DatabaseConstants.GroupIds.AllUsers), AccessLevel.View) }));
					}
				}

				// Saves changed lists first, then lists that lost a membership. The two sets come
				// from requested and unrequested names, so they hold different lists.
				foreach (var pair in updatedTags)
					Backend.Feeds.UpdateList(pair.Value);
			
				foreach (var list in removedTags)
					Backend.Feeds.UpdateList(list);
			});
		}

		/// <summary>
		/// Needs Change access on the stream. When the stream is itself a list, the requested names
		/// become its child lists through SetListChildren, each created on demand. ListName wins
		/// over ListNames, and IsSubscribed is not read on that branch. An account whose public
		/// content the caller can't view gets NotFound. Any other stream tags its primary feed
		/// filter through subscribeList.
		/// </summary>
		[RestOperation("POST", "/{stream-id}/tags", AppPermission.Public)]
		public SubscribeListResponse SubscribeList(SubscribeListRequest request)
		{
			Guid streamGuid;
			if (resolveEntityId(RestContext.Parameters["stream-id"], out streamGuid))
			{
				var feed = this.getEntity(streamGuid, AccessLevel.Change);
				var stream = Backend.Feeds.GetStreamByFeed(feed);
				if (stream is ListDetail)
				{
					var list = Backend.Feeds.GetListSummary(((ListDetail)stream).Id);
					if (request.ListName != null)
					{
						// CreateOrGetList returns the existing list of that name or a new one, so
						// repeated calls don't duplicate it.
						var child = Backend.Feeds.CreateOrGetList(request.ListName);
						Pulse.Backend.Current.Feeds.SetListChildren(list, new ListSummary[] { child });
							
					}
					else if (request.ListNames != null)
						Backend.Feeds.SetListChildren(list, request.ListNames.Select(x => Backend.Feeds.CreateOrGetList(x)).ToArray());
				}
				else if (stream is Account && !Backend.Accounts.CanViewPublicContent((Account)stream))
				{
					Abort.NotFound();
					return null;
				}
				else
				{
					subscribeList(request, Backend.Feeds.GetPrimaryFeedFilter(feed), null);
				}
				return new SubscribeListResponse();
			}
			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// The stream needs Change access and the feed needs Update access. feed-id must be a plain
		/// guid, not any of the forms resolveEntityId accepts.
		/// </summary>
		[RestOperation("POST", "/{stream-id}/feeds/{feed-id}/tags", AppPermission.Public)]
		public SubscribeListResponse SubscribeListToFeed(SubscribeListRequest request)
		{
			Guid streamGuid;
			if (resolveEntityId(RestContext.Parameters["stream-id"], out streamGuid))
			{
				getEntity(streamGuid, AccessLevel.Change);
				Guid feedGuid;
				if (Guid.TryParse(RestContext.Parameters["feed-id"], out feedGuid))
				{
					var feed = getFeed(feedGuid, AccessLevel.Update);
					subscribeList(request, feed);
					return new SubscribeListResponse(); 
				}
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Works on the activity's own list of tags through SetActivityLists instead of
		/// subscribeList, so the private-list check there doesn't apply. The caller needs Change
		/// access on the activity's target.
		/// </summary>
		[RestOperation("POST", "/{stream-id}/activities/{activity-id}/tags", AppPermission.Public)]
		public SubscribeListResponse SubscribeListToActivity(SubscribeListRequest request)
		{
			Guid streamGuid;
			Guid activityGuid;
			if (resolveEntityId(RestContext.Parameters["stream-id"], out streamGuid) &&
				Guid.TryParse(RestContext.Parameters["activity-id"], out activityGuid))
			{
				var activity = Pulse.Backend.Current.Activities.GetSingleActivity(activityGuid);
				if (activity != null)
				{
					if (!Pulse.Backend.Current.Feeds.CanAccess(AccessLevel.Change, activity.To))
					{
						Abort.Forbidden();
						return null;
					}

					if (request.ListName != null)
					{
						// The limit is inclusive: a 100-character name passes and a 101-character
						// name is rejected.
						if (request.ListName.Length > 100)
							throw CreateException("Tag must be less than 100 characters");
						// Subscribing passes only the one requested name. Unsubscribing passes the
						// activity's current list names minus that one (compared
						// case-sensitively), and only for a TopLevelActivity. Other activity kinds
						// are left unchanged.
						if (request.IsSubscribed)
							Pulse.Backend.Current.Activities.SetActivityLists(activity, new string[] { request.ListName });
						else if (activity is TopLevelActivity)
							Pulse.Backend.Current.Activities.SetActivityLists(activity, ((TopLevelActivity)activity).Lists.Where(x => x.Name != request.ListName).Select(x => x.Name));
					}
					else
					{
						if (request.ListNames.Any(x => x.Length > 100))
							throw CreateException("Tag must be less than 100 characters");
						// ListNames is passed through as given, with no de-duplication or
						// trimming.
						Pulse.Backend.Current.Activities.SetActivityLists(activity, request.ListNames);
					}
					return new SubscribeListResponse();
				}
			}
			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// feed-id is matched by the route but never read, so this behaves exactly like the
		/// stream-level form.
		/// </summary>
		[RestOperation("POST", "/{stream-id}/feeds/{feed-id}/activities/{activity-id}/tags", AppPermission.Public)]
		public SubscribeListResponse SubscribeListToFeedActivity(SubscribeListRequest request)
		{
			return SubscribeListToActivity(request);
		}

		/// <summary>
		/// The stream-id is resolved but its result doesn't gate anything. Access rests only on
		/// Read rights to the feed the activity was posted to, and the request's ReadLater flag is
		/// stored for the activity.
		/// </summary>
		[RestOperation("POST", "/{stream-id}/activities/{activity-id}/read-later", AppPermission.Public)]
		public ReadLaterResponse ReadActivityLater(ReadLaterRequest request)
		{
			Guid streamGuid;
			resolveEntityId(RestContext.Parameters["stream-id"], out streamGuid);

			Guid activityGuid;
			if (Guid.TryParse(RestContext.Parameters["activity-id"], out activityGuid))
			{
				var activity = Pulse.Backend.Current.Activities.GetSingleActivity(activityGuid);
				if (activity != null)
				{
					if (!Pulse.Backend.Current.Feeds.CanAccess(AccessLevel.Read, Pulse.Backend.Current.Feeds.GetFeed(activity.To.FeedId)))
					{
						Abort.Forbidden();
						return null;
					}

					Pulse.Backend.Current.Activities.ReadLater(activity.Id, request.ReadLater);
					return new ReadLaterResponse();
				}
			}
			Abort.NotFound();
			return null;
		}

		[RestOperation("POST", "/{stream-id}/feeds/{feed-id}/activities/{activity-id}/read-later", AppPermission.Public)]
		public ReadLaterResponse ReadFeedActivityLater(ReadLaterRequest request)
		{
			return ReadActivityLater(request);
		}

		/// <summary>
		/// With no feed and no activity, only the phrase's search memberships change, including
		/// removal from lists that aren't requested.
		/// </summary>
		[RestOperation("POST", "/search/phrases/{phrase}/tags", AppPermission.Public)]
		public SubscribeListResponse SubscribeListToPhrase(SubscribeListRequest request)
		{
			string phrase = RestContext.Parameters["phrase"];
			subscribeList(request, null, phrase);
			return new SubscribeListResponse();
		}

		/// <summary>
		/// Allows anonymous callers. externalKey takes precedence over url, and url over the phrase
		/// search. The first two return zero or one page. The phrase search needs Update access on
		/// the stream and attaches follower and update counts to each hit. An unresolvable stream
		/// yields an empty result rather than NotFound.
		/// </summary>
		[AuthenticationRequirement(AuthenticationRequirement.None)]
		[RestOperation("GET", "{stream-id}/search/pages?p={phrase}&url={url}&externalKey={externalKey}&pagingSize={pagingSize}&currentPage={currentPage}", AppPermission.Public)]
		public FindPagesResponse StreamPagesSearch()
		{
			if (RestContext.Parameters["externalKey"] != null)
			{
				var pageInfos = new List<PageInfo>();
				var rec = Pulse.Backend.Current.Feeds.GetPageByExternalKey(RestContext.Parameters["externalKey"]);
				if (rec != null)
				{
					pageInfos.Add(new PageInfo(createUrl("/" + rec.FeedId), rec.Name, rec.Description, createUrl("/" + rec.FeedId + "/avatar")));
				}
				return new FindPagesResponse(pageInfos.ToArray());
			}
			
			if (RestContext.Parameters["url"] != null)
			{
				var pageInfos = new List<PageInfo>();
				var rec = Pulse.Backend.Current.Feeds.GetPageByUrl(RestContext.Parameters["url"]);
				if (rec != null)
				{
					pageInfos.Add(new PageInfo(createUrl("/" + rec.FeedId), rec.Name, rec.Description, createUrl("/" + rec.FeedId + "/avatar")));
				}
				return new FindPagesResponse(pageInfos.ToArray());
			}
			
			int total = 0;
			var pageInfosX = new List<PageInfo>();

			Guid streamGuid;
			if (resolveEntityId(RestOperationContext.Current.Parameters["stream-id"], out streamGuid))
			{
				var feed = getEntity(streamGuid, AccessLevel.Update);

				// A "type:" token in the phrase narrows results to that entity type code and is
				// removed from the search text.
				string searchText; string entityTypeCode; this.parsePhrase(RestContext.Parameters["phrase"], out searchText, out entityTypeCode);
				EntityType entityType = null;
				if (entityTypeCode != null) { entityType = this.Backend.Feeds.GetEntityTypeByCode(entityTypeCode); }
                // pagingSize defaults to 10 and currentPage to 0 when the query omits them.
                var foundPages = Backend.Feeds.FindChildPagesForFeed(feed, searchText, PulseContext.Current.SecurityContext.Account, out total, int.Parse(RestContext.Parameters["pagingSize"] ?? "10"), int.Parse(RestContext.Parameters["currentPage"] ?? "0"), entityType);

				foreach (var itm in foundPages)
				{
					var followerStats = Backend.Feeds.GetPageFollowerStats(itm.Id);
					pageInfosX.Add(new PageInfo(createUrl("/" + itm.FeedId), itm.Name, itm.Description, createUrl("/" + itm.FeedId + "/avatar")) { Followers = followerStats.TotalFollowers, Updates = followerStats.Updates });
				}
			}
			return new FindPagesResponse(pageInfosX.ToArray());
		}

        /// <summary>
        /// Splits on single spaces and skips empty tokens. Tokens starting with "type:" set the
        /// type code, and the last one wins. The rest are rejoined with one space each. Example:
        /// "alpha  type:grp beta" gives text "alpha beta" and code "grp". A null phrase gives empty
        /// text and a null code.
        /// </summary>
        private void parsePhrase(string phrase, out string text, out string entityTypeCode)
		{
            entityTypeCode = null; text = "";

			var textBuilder = new System.Text.StringBuilder();

			foreach (var phrasePart in (phrase ?? "").Split(' '))
			{
				if (string.IsNullOrWhiteSpace(phrasePart))
					continue;

				if (phrasePart.StartsWith("type:"))
					entityTypeCode = phrasePart.Substring(5);
				else
				{
					textBuilder.Append(phrasePart); textBuilder.Append(" ");
				}
			}

			text = textBuilder.ToString().Trim();
		}

		/// <summary>
		/// The entity type defaults to Group when none is given. "all" passes null instead, and any
		/// other value is looked up by code. The same externalKey, then url, precedence as the
		/// stream search applies before any phrase search runs.
		/// </summary>
		[RestOperation("GET", "/search/pages?s={isSystem}&p={phrase}&url={url}&externalKey={externalKey}&pagingSize={pagingSize}&currentPage={currentPage}&entityType={entityType}", AppPermission.Public)]
		public FindPagesResponse PagesSearch()
		{
			EntityType entityType;
			if (RestContext.Parameters["entityType"] == null)
				entityType = this.Backend.Feeds.GetEntityType(DatabaseConstants.EntityTypes.Group);
			else
			{
				if (RestContext.Parameters["entityType"] == "all")
					entityType = null;
				else
					entityType = this.Backend.Feeds.GetEntityTypeByCode(RestContext.Parameters["entityType"]);
			}

			if (RestContext.Parameters["externalKey"] != null)
			{
				var pageInfos = new List<PageInfo>();
				var rec = Pulse.Backend.Current.Feeds.GetPageByExternalKey(RestContext.Parameters["externalKey"]);
				if (rec != null)
				{
					pageInfos.Add(new PageInfo(createUrl("/" + rec.FeedId), rec.Name, rec.Description, createUrl("/" + rec.FeedId + "/avatar")));
				}
				return new FindPagesResponse(pageInfos.ToArray());
			}

			if (RestContext.Parameters["url"] != null)
			{
				var pageInfos = new List<PageInfo>();
				var rec = Pulse.Backend.Current.Feeds.GetPageByUrl(RestContext.Parameters["url"]);
				if (rec != null)
				{
					pageInfos.Add(new PageInfo(createUrl("/" + rec.FeedId), rec.Name, rec.Description, createUrl("/" + rec.FeedId + "/avatar")));
				}
				return new FindPagesResponse(pageInfos.ToArray());
			}
			
			int total = 0;
			var pageInfosX = new List<PageInfo>();
			// In effect this checks isSystem != "true": any other value, or none, takes the normal
			// page search.
			if (RestContext.Parameters["isSystem"] == null || RestContext.Parameters["isSystem"] != "true")
			{
				// Callers who can't view public content get every page ListPagesWithPermission
				// returns. Phrase, paging and entity type are all ignored for them.
				if (!PulseContext.Current.SecurityContext.CanViewPublicContent)
				{
					foreach (var itm in Backend.Current.Feeds.ListPagesWithPermission())
					{
						pageInfosX.Add(new PageInfo(createUrl("/" + itm.FeedId), itm.Name, itm.Description, createUrl("/" + itm.FeedId + "/avatar")));
					}
				}
				else
				{
                    // Hits are filtered by Read access after paging, so a page of results can hold
                    // fewer than pagingSize entries.
                    var foundPages = Backend.Feeds.FindPages(RestContext.Parameters["phrase"], PulseContext.Current.SecurityContext.Account, out total, int.Parse(RestContext.Parameters["pagingSize"] ?? "10"), int.Parse(RestContext.Parameters["currentPage"] ?? "0"), EntityListViewType.None, entityType);

                    foreach (var itm in foundPages)
					{
						if (Backend.Feeds.CanAccess(AccessLevel.Read, itm, null, false))
						{
							pageInfosX.Add(new PageInfo(createUrl("/" + itm.FeedId), itm.Name, itm.Description, createUrl("/" + itm.FeedId + "/avatar")));
						}
					}
				}
			}
			else
			{
                // System pages are returned without the per-page Read check done above.
                var foundPages = Backend.Feeds.FindSystemPages(RestContext.Parameters["phrase"], PulseContext.Current.SecurityContext.Account, out total, int.Parse(RestContext.Parameters["pagingSize"] ?? "10"), int.Parse(RestContext.Parameters["currentPage"] ?? "0"), EntityListViewType.None, entityType);

                foreach (var itm in foundPages)
				{
					pageInfosX.Add(new PageInfo(createUrl("/" + itm.FeedId), itm.Name, itm.Description, createUrl("/" + itm.FeedId + "/avatar")));
				}
			}
			
			return new FindPagesResponse(pageInfosX.ToArray());
		}

		[RestOperation("GET", "/search/tags?p={phrase}", AppPermission.Public)]
		public FindListsResponse ListsSearch()
		{
			int total = 0;
			var listInfos = new List<ListInfo>();
            // The phrase is URL-decoded here, a step no other endpoint in this class takes.
            foreach (ListSummary list in Backend.Feeds.FindLists(HttpUtility.UrlDecode(RestContext.Parameters["phrase"]), out total))
				listInfos.Add(new ListInfo(createUrl("/" + list.FeedId), list.Name, list.Description, createUrl("/" + list.FeedId + "/avatar")));
			
			return new FindListsResponse(listInfos.ToArray());
		}

		[RestOperation("GET", "/search/systems?p={phrase}", AppPermission.Public)]
		public FindSystemsResponse SystemsSearch()
		{
			// The only search here that refuses callers who can't view public content.
			if (!PulseContext.Current.SecurityContext.CanViewPublicContent)
			{
				Abort.Forbidden();
				return null;
			}

			int total = 0;
			var systemInfos = new List<SystemInfo>();
			foreach (SystemAccount system in Backend.Accounts.FindSystems(RestContext.Parameters["phrase"], out total))
				systemInfos.Add(new SystemInfo(createUrl("/" + system.FeedId), system.Name, system.Description, createUrl("/" + system.FeedId + "/avatar")));
			
			return new FindSystemsResponse(systemInfos.ToArray());
		}

		[RestOperation("GET", "/search/phrases?p={phrase}", AppPermission.Public)]
		public FindPhrasesResponse PhrasesSearch()
		{
			// Matches cached activities visible to the current account. The response also says
			// whether the caller follows this phrase.
			var activities = getActivities(Backend.Activities.Cache.FindActivities(PulseContext.Current.SecurityContext.Account, RestContext.Parameters["phrase"]).Activities);

            return new FindPhrasesResponse(activities.ToArray(), Backend.Feeds.IsFollowing(RestContext.Parameters["phrase"]));
		}

		/// <summary>
		/// Allows anonymous callers, but subscribed=true needs a signed-in user. Both modes need
		/// Update access on the stream and Read access on its primary feed filter, and the search
		/// is limited to that filter.
		/// </summary>
		[RestOperation("GET", "{stream-id}/search/phrases?p={phrase}&subscribed={subscribed}&view={view}", AppPermission.Public)]
		[AuthenticationRequirement(AuthenticationRequirement.None)]
		public FindPhrasesResponse StreamPhrasesSearch()
		{
			Guid streamGuid;
			if (resolveEntityId(RestOperationContext.Current.Parameters["stream-id"], out streamGuid))
			{
				var feed = this.getEntity(streamGuid, AccessLevel.Update);
				var filter = this.Backend.Feeds.GetPrimaryFeedFilter(feed);
				if (this.Backend.Feeds.CanAccess(AccessLevel.Read, filter))
				{
					// Any value other than exactly "true", including none, takes the plain search.
					if (RestOperationContext.Current.Parameters["subscribed"] != "true")
					{
						var activities = getActivities(Backend.Activities.Cache.FindActivities(PulseContext.Current.SecurityContext.Account, RestContext.Parameters["phrase"], filter.FeedFilterId).Activities);
                        return new FindPhrasesResponse(activities.ToArray(), Backend.Feeds.IsFollowing(RestContext.Parameters["phrase"]));
					}
					else
					{
						if (PulseContext.Current.SecurityContext.IsAnonymous)
							throw new ForbiddenPulseException();

						bool isOwner = false;
						// Owner status and the view name (empty when absent) are passed to
						// FindSubscribedActivities together with the phrase and filter.
						if (PulseContext.Current.SecurityContext.Is(feed))
							isOwner = true;
						string view = RestOperationContext.Current.Parameters["view"] ?? "";
						var activities = getActivities(Backend.Activities.Cache.FindSubscribedActivities(RestContext.Parameters["phrase"], filter.FeedFilterId, isOwner, view).Activities);

                        return new FindPhrasesResponse(activities.ToArray(), Backend.Feeds.IsFollowing(RestContext.Parameters["phrase"]));
					}
				}
				else
					throw new ForbiddenPulseException();
			}

			Abort.NotFound();
			return null;
		}

		[RestOperation("GET", "/questions/suggestions?p={phrase}", AppPermission.Public)]
		public SuggestQuestionsResponse SuggestQuestions()
		{
			// Returns summaries of the questions FindQuestions matches for the phrase.
			var activities = getActivitySummaries(Backend.Activities.FindQuestions(RestContext.Parameters["phrase"]));

			return new SuggestQuestionsResponse(activities.ToArray());
		}

		#endregion

		#region other methods

		/// <summary>
		/// Accepts, in this order: "my" (case-sensitive) for the caller's own feed;
		/// "external.&lt;key&gt;" for a page's feed; "feed.&lt;guid&gt;" for a feed that must
		/// exist; a bare guid; and finally a linked account name from any provider. A bare guid
		/// returns true without checking that anything exists. Returns false with an empty guid
		/// when nothing matches.
		/// </summary>
		private bool resolveEntityId(string entityId, out Guid streamGuid)
		{
			if (string.IsNullOrWhiteSpace(entityId))
			{
				streamGuid = default(Guid);
				return false;
			}

			if (entityId == "my")
			{
				streamGuid = PulseContext.Current.SecurityContext.Account.FeedId;
				return true;
			}

			if (entityId.StartsWith("external.", StringComparison.InvariantCultureIgnoreCase))
			{
				// "external." is 9 characters, so "external.abc" looks up key "abc". The feed is
				// then fetched for the page at Update level.
				var page = Backend.Feeds.GetPageByExternalKey(entityId.Substring(9));
				if (page != null)
				{
					streamGuid = Backend.Feeds.GetFeedByStream(page, AccessLevel.Update).FeedId;
					return true;
				}

				streamGuid = default(Guid);
				return false;
			}

			if (entityId.StartsWith("feed.", StringComparison.InvariantCultureIgnoreCase))
			{
				Guid feedGuid;
				// "feed." is 5 characters. The feed is first probed with the false flag and only
				// fetched again through the other overload once that probe returns something.
				var feed = Guid.TryParse(entityId.Substring(5), out feedGuid) && Backend.Feeds.GetFeed(feedGuid, false) != null ? Backend.Feeds.GetFeed(feedGuid) : null;
				streamGuid = feed == null ? default(Guid) : feed.FeedId;
				return feed != null;
			}

			if (Guid.TryParse(entityId, out streamGuid))
				return true;

			// Last resort: the id is taken as a linked account's name, matched under
			// "AccountProvider/Name" across all authentication providers.
			var account = Backend.Accounts.GetLinkedAccount("AccountProvider/Name", entityId, DatabaseConstants.AuthenticationProviders.Any);
			if (account != null)
			{
				streamGuid = account.FeedId;
				return true;
			}

			return false;
		}

		#endregion
	}
}
