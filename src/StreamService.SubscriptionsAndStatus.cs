/*
 * Handles REST operations on a stream named by the stream-id route value: posting comments,
 * changing subscriptions, creating system feeds, reading and changing account status, resending
 * invites, deleting streams, computing task completion and listing subscribers. Each public
 * operation first turns the route value into an id with resolveEntityId and loads the entity with
 * getEntity at FullControl before calling Backend.Feeds, Backend.Accounts or Backend.Activities.
 * Pulse exceptions from the backend are mapped to HTTP outcomes through Abort or CreateException.
 * Paths that find nothing suitable end in Abort.NotFound followed by a null return. getSource
 * builds the source object for CreateSystemFeed, and getSubscriptions turns feed filters into
 * StreamItem entries grouped by URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web;
using System.Xml.Serialization;
using Pulse.Data;
using Pulse.IO;
using System.ServiceModel.Web;
using System.Web.Security;
using System.Linq;
using Nordetra.Data;
using Nordetra.Video.Service.Interface;
using Newtonsoft.Json;
using MongoDB.Driver;

namespace Pulse.Services
{
	public partial class StreamService : RestService
	{
		/// <summary>
		/// Adds a comment to an activity and can check, or grant, feed access for the users
		/// mentioned in its text. With neither requireMentionAccess nor grantMentionAccess set, no
		/// mention check runs, canGrantAccess stays false, and the transaction only adds the
		/// comment.
		/// </summary>
		[RestOperation(Method = "POST", UriTemplate = "/{stream-id}/activities/{activity-id}/comments")]
		public CommentResponse PostComment(CommentRequest request)
		{
			var entityId = Guid.Empty;

			resolveEntityId(RestContext.Parameters["stream-id"], out entityId);
			// Rich text is rewritten before any mention parsing, so mentions are found in the same
			// text that AddComment later receives.
			if (request.TextFormat == "rich")
				request.Text = rewriteRichText(request.Text);

			Guid activityId;
			if (Guid.TryParse(RestContext.Parameters["activity-id"], out activityId))
			{
				//	Make sure we have access to this stream
				var entity = getEntity(entityId, AccessLevel.FullControl);
				// The feed that owns the activity is what mention access is checked against and
				// granted on, and it also needs FullControl.
				var feed = getFeedByActivityId(activityId, AccessLevel.FullControl);

				//	Check the mention access
				List<UserAccount> rejectedMentions = new List<UserAccount>();
				// Stays false unless a mention flag is set; the transaction grants access only
				// when this is true.
				var canGrantAccess = false;
				if (request.requireMentionAccess || request.grantMentionAccess)
				{
					// Computed once and used both in the early responses and in the guard inside
					// the transaction.
					canGrantAccess = Backend.Feeds.CanGrantAccess(feed);

					//	Determine the currently rejected mentions unless public (no rejections)
					if (!Backend.Feeds.IsPublic(feed))
					{
						// On a non-public feed, asking to grant access without the right to do so
						// is refused before any mentions are parsed.
						if (request.grantMentionAccess && !canGrantAccess)
						{
							Abort.AccessDenied();
							return null;
						}
						// On a public feed this block is skipped and rejectedMentions stays empty
						// unless the user-stream check below fills it.
						rejectedMentions = getRejectedMentions(feed, request.Text);
						// With requireMentionAccess set and someone rejected, the comment is not
						// posted; the caller gets those users as UserInfo, with avatar and profile
						// URLs, plus whether it could grant them access.
						if (request.requireMentionAccess && rejectedMentions.Any())
						{
							return new CommentResponse 
							{
								RejectedMentions = rejectedMentions.Select(u => new UserInfo(u.FeedId.ToString(), u.FirstName, u.LastName, u.Title, u.Location, u.Department, createUrl("/" + u.FeedId + "/avatar"), u.EmailAddress, u.Phone, u.Cell, createUrl("/" + u.FeedId), !u.Disabled)).ToArray(),
								CanGrantMentionAccess = canGrantAccess,
							};
						}
					}

					//	If this is the user feed and the user is not an follower of the mentions and the user has no custom feeds
					//		then disallow the comment without granting access
					if (entity.EntityTypeId == DatabaseConstants.EntityTypes.User)
					{
						// For a user stream the mentions are worked out again whatever the feed's
						// visibility, so even a public user feed can answer with rejections; this
						// response sets CustomersOnUserFeed instead of CanGrantMentionAccess.
						rejectedMentions = getRejectedMentions(feed, request.Text);
						if (request.requireMentionAccess && rejectedMentions.Any()) 
						{
							return new CommentResponse 
							{
								RejectedMentions = rejectedMentions.Select(u => new UserInfo(u.FeedId.ToString(), u.FirstName, u.LastName, u.Title, u.Location, u.Department, createUrl("/" + u.FeedId + "/avatar"), u.EmailAddress, u.Phone, u.Cell, createUrl("/" + u.FeedId), !u.Disabled)).ToArray(),
								CustomersOnUserFeed = true,
							};
						}
					}
				}

				// Assigned inside the transaction lambda and read afterwards to build the Location
				// header.
				var commentId = Guid.Empty;

				try
				{
					//	Add the activity comment
					Retry.SnapshotTransaction(
						() =>
						{
							//	This needs to happen first because we use security provider's IsAuthorized to determine who's parent to notify
							if (canGrantAccess && request.grantMentionAccess && rejectedMentions.Any())
							{
								//	Promote all the rejected mentions as readers of the feed
								var access = Backend.Feeds.GetFeedAccess(entity);
								// Builds a new Access from fresh PrincipalAccess objects holding
								// each principal and level read, then appends the missing mentions
								// to that new list.
								var updatedAccess = new Access(access.PrincipalAccess.Select(x => new PrincipalAccess(x.Principal, x.Level)));
								foreach (var rejectedMention in rejectedMentions)
								{
									// A mention that already has an entry keeps its level; only
									// absent principals are added, at AccessLevel.Add. Example:
									// existing {A: FullView} with mentions A and B gives {A:
									// FullView, B: Add}.
									if (!updatedAccess.PrincipalAccess.Any(x => x.Principal.Id == rejectedMention.Id))
									{
										updatedAccess.PrincipalAccess.Add(new PrincipalAccess(rejectedMention, AccessLevel.Add));
									}
								}

								Backend.Feeds.UpdateAccess(entity, updatedAccess);
							}

							commentId = Backend.Activities.AddComment(activityId, request.Text, request.SourceId);
						}
					);
				}
				catch (NotFoundPulseException ex)
				{
					//	For pseudo-consistency between trunk and voltron
					throw CreateException(ex.Message, HttpStatusCode.NotFound, ex);
				}
				catch (ForbiddenPulseException)
				{
					// Forbidden and access-denied failures map to their own aborts; not-found
					// becomes a 404 via CreateException, and any other exception propagates
					// unchanged.
					Abort.Forbidden();
					return null;
				}
				catch (AccessDeniedPulseException)
				{
					Abort.AccessDenied();
					return null;
				}

				if (RestContext.IsWebRequest)
				{
					// Only web requests get 201 and a Location header pointing at the new comment
					// by stream, activity and comment id; the body is an empty CommentResponse
					// either way.
					Response.StatusCode = HttpStatusCode.Created;
					Response.Headers["Location"] = createUrl("/" + entityId + "/activities/" + activityId + "/comments/" + commentId);
				}

				return new CommentResponse();
			}

			// Reached only when activity-id is not a Guid.
			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Changes a subscription described either by a phrase or by a URL into this API; when both
		/// are sent, the phrase wins and the URL is ignored. A null IsSubscribedField,
		/// NotificationsField or IsFavoriteField leaves that setting unchanged.
		/// </summary>
		[RestOperation(Method = "POST", UriTemplate = "/{stream-id}/subscriptions")]
		public SubscribeResponse Subscribe(SubscribeRequest request)
		{
			var id = Guid.Empty;

			if (resolveEntityId(RestContext.Parameters["stream-id"], out id))
			{
				//	Make sure we have access to this stream
				getEntity(id, AccessLevel.FullControl);

				//	Check phrase
				if (request.Phrase != null)
				{
					try
					{
						// DuplicateActionPulseException and NoActionPulseException are swallowed,
						// so subscribing twice or unsubscribing when not subscribed still answers
						// success.
						if (request.IsSubscribedField != null)
						{
							if (request.IsSubscribed)
							{
								Backend.Feeds.SubscribeToPhrase(request.Phrase);
							}
							else
							{
								Backend.Feeds.UnsubscribeFromPhrase(request.Phrase);
							}
						}
					}
					catch (DuplicateActionPulseException) { }
					catch (NoActionPulseException) { }

					return new SubscribeResponse();
				}

				//	Check URL
				if (request.Url != null)
				{
					Uri url;

					try
					{
						// A malformed URL is reported as 403 with a message.
						url = new Uri(request.Url);
					}
					catch (UriFormatException)
					{
						throw CreateException("The subscription URL is not valid.", HttpStatusCode.Forbidden);
					}

					// Templates are tried in order: stream activities, a feed inside a stream,
					// then a single activity, and the first match wins. Example:
					// base/{s}/feeds/{f}/activities fails the first and matches the second,
					// binding stream-id and feed-id. A URL outside BaseUrl matches none.
					var streamTemplate = new UriTemplate("/{stream-id}/activities");
					var streamMatch = streamTemplate.Match(RestOperationContext.Current.BaseUrl, url);
					if (streamMatch == null)
					{
						var next = new UriTemplate("/{stream-id}/feeds/{feed-id}/activities");
						streamMatch = next.Match(RestOperationContext.Current.BaseUrl, url);

						if (streamMatch == null)
						{
							var activityTemplate = new UriTemplate("/{stream-id}/activities/{activity-id}");
							streamMatch = activityTemplate.Match(RestOperationContext.Current.BaseUrl, url);
						}
					}

					Guid streamId;
					// Only a Guid stream-id counts; anything else falls through to the closing
					// not-found 403.
					if (streamMatch != null && Guid.TryParse(streamMatch.BoundVariables["stream-id"], out streamId))
					{
						//	If the stream is not accessible then return an invalid URL response
						//		This also handles account vs feed URLs.
						var entity = getEntity(streamId, AccessLevel.FullControl);
						// This adds a FullView check on top of getEntity's FullControl one, and
						// each Pulse exception becomes its own message and status.
						try
						{
							if (!Backend.Feeds.CanAccess(AccessLevel.FullView, entity))
							{
								throw new ForbiddenPulseException();
							}
						}
						catch (NotFoundPulseException)
						{
							throw CreateException("The subscription URL was not found.", HttpStatusCode.Forbidden);
						}
						catch (ForbiddenPulseException)
						{
							throw CreateException("Access to the subscription URL was denied.", HttpStatusCode.Forbidden);
						}
						catch (AccessDeniedPulseException)
						{
							throw CreateException("Unauthorized", HttpStatusCode.Unauthorized);
						}

						// A bound activity-id means the single-activity template matched;
						// BoundVariables yields null for names the matched template does not
						// define.
						if (streamMatch.BoundVariables["activity-id"] != null)
						{
							Guid activityId;
							if (Guid.TryParse(streamMatch.BoundVariables["activity-id"], out activityId))
							{
								Pulse.Activity activity;
								try
								{
									//	Make sure we have access to this activity
									activity = Backend.Activities.GetSingleActivity(activityId);
								}
								catch (ForbiddenPulseException)
								{
									throw CreateException("Access to the subscription URL was denied.", HttpStatusCode.Forbidden);
								}
								catch (AccessDeniedPulseException)
								{
									throw CreateException("Unauthorized.", HttpStatusCode.Unauthorized);
								}

								// A null activity, or an activity-id that is not a Guid, drops
								// through to the closing not-found 403.
								if (activity != null)
								{
									try
									{
										if (request.IsSubscribedField != null)
										{
											if (!request.IsSubscribed)
											{
												Backend.Activities.UnsubscribeFromActivity(activityId);
											}
											else
											{
												Backend.Activities.SubscribeToActivity(activityId);
											}
										}
									}
									catch (DuplicateActionPulseException) { }
									catch (NoActionPulseException) { }

									return new SubscribeResponse();
								}
							}
						}
						else
						{
							//	Check stream
							var feedFilter = Backend.Feeds.GetPrimaryFeedFilter(entity);
							// A stream with no primary feed filter is treated as not found.
							if (feedFilter != null)
							{
								Guid feedId;
								// For a feed URL the named feed's filter replaces the stream's, so
								// changes target that feed, while the access checks above were
								// made on the stream.
								if (streamMatch.BoundVariables["feed-id"] != null && Guid.TryParse(streamMatch.BoundVariables["feed-id"], out feedId))
								{
									feedFilter = Backend.Feeds.GetPrimaryFeedFilter(
										Backend.Feeds.GetFeed(feedId));
								}

								try
								{
									if (request.IsSubscribedField != null)
									{
										if (!request.IsSubscribed)
										{
											// Unsubscribing from one's own stream is refused with
											// 403.
											if (PulseContext.Current.SecurityContext.Is(entity))
											{
												throw CreateException("You may not modify your subscription to yourself.", HttpStatusCode.Forbidden);
											}
											else
											{
												Backend.Feeds.UnsubscribeFromFeedFilter(feedFilter);
											}
										}
										else
										{
											try
											{
												// Subscribing dispatches on what owns the feed: a
												// page is loaded by id and subscribed as a page, an
												// account is subscribed with this filter's id,
												// anything else by filter. A duplicate is caught
												// here so notification and favorite settings below
												// still apply.
												var stream = Backend.Feeds.GetStreamByFeed(feedFilter.FeedId);
												if (stream is PageSummary)
												{
													Backend.Feeds.SubscribeToPage(Backend.Feeds.GetPage(((PageSummary)stream).Id));													
												}
												else if(stream is Account)
												{
													Backend.Feeds.SubscribeToAccount((Account)stream, feedFilter.FeedFilterId);
												}
												else
												{
													Backend.Feeds.SubscribeToFeedFilter(feedFilter);
												}
											}
											catch (DuplicateActionPulseException) { }
										}
									}

									// These two settings are applied whether or not
									// IsSubscribedField is sent, so a request can change them
									// without touching the subscription itself.
									if (request.NotificationsField != null)
									{
										Backend.Feeds.SetNotifications(feedFilter, request.Notifications);
									}
									if (request.IsFavoriteField != null)
									{
										Backend.Feeds.SetIsFavorite(feedFilter, request.IsFavorite);
									}
								}
								catch (DuplicateActionPulseException) { }
								catch (NoActionPulseException) { }

								return new SubscribeResponse();
							}
						}
					}

					// Each URL path that does not return ends here, reported as 403 rather than
					// 404.
					throw CreateException("The subscription URL was not found.", HttpStatusCode.Forbidden);
				}
			}

			// Reached when stream-id does not resolve, or when the request has neither Phrase nor
			// Url.
			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Builds the feed source for a new system feed from its Type, matched case-sensitively
		/// against syndication, crm, pop3 and ews; each gets Backend.Feeds and a fresh Guid id. A
		/// null source or any other type throws through CreateException. Settings, when present,
		/// are copied key by key into a NameValueCollection and loaded together with the global
		/// settings; without settings the source is returned without Load being called.
		/// </summary>
		FeedSource getSource(SystemFeedSource source)
		{
			var systemFeedSource = (FeedSource)null;
			if (source == null)
			{
				throw CreateException("Feed source was not specified");
			}
			else if (source.Type == "syndication")
			{
				systemFeedSource = new SyndicationFeedSource(Backend.Feeds) {Id = Guid.NewGuid()};
			}
			else if (source.Type == "crm")
			{
				systemFeedSource = new CrmFeedSource(Backend.Feeds) { Id = Guid.NewGuid() };
			}
			else if (source.Type == "pop3")
			{
				systemFeedSource = new Pop3FeedSource(Backend.Feeds) { Id = Guid.NewGuid() };
			}
			else if (source.Type == "ews")
			{
				systemFeedSource = new EwsFeedSource(Backend.Feeds) { Id = Guid.NewGuid() };
			}
			else
			{
				throw CreateException("Invalid system feed source type");
			}

			if (source.Settings != null)
			{
				var nameValueCollection = new System.Collections.Specialized.NameValueCollection();
				foreach (string key in source.Settings.Keys)
				{
					nameValueCollection.Add(key, source.Settings[key]);
				}
				
				systemFeedSource.Load(nameValueCollection, Backend.Settings.GetSettings(), false);
			}

			return systemFeedSource;
		}

		/// <summary>
		/// Only a stream owned by a SystemAccount can get a new feed; others end in NotFound.
		/// getSource runs after that check, so a bad source on a non-system stream still answers
		/// NotFound. Success sets 201 and a Location for the new feed.
		/// </summary>
		[RestOperation(Method = "POST", UriTemplate = "/{stream-id}/feeds")]
		public CreateSystemFeedResponse CreateSystemFeed(CreateSystemFeedRequest request)
		{
			var id = Guid.Empty;

			if (resolveEntityId(RestContext.Parameters["stream-id"], out id))
			{
				var feed = getEntity(id, AccessLevel.FullControl);
				if (feed != null)
				{
					var systemAccount = Backend.Feeds.GetStreamByFeed(feed) as SystemAccount;
					if (systemAccount != null)
					{
						var systemFeed = Backend.Feeds.CreateSystemFeed(systemAccount, request.Name, request.Description, getSource(request.Source));
						
						Response.StatusCode = HttpStatusCode.Created;
						Response.SetLocation(createUrl("/" + systemFeed.FeedId));
						return new CreateSystemFeedResponse { };
					}
				}	
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Reports Disabled and whether an invite is pending, and only for streams owned by a
		/// UserAccount; every other kind answers NotFound.
		/// </summary>
		[RestOperation(Method = "GET", UriTemplate = "/{stream-id}/status")]
		public GetStreamStatusResponse GetStreamStatus()
		{
			var id = Guid.Empty;

			if (resolveEntityId(RestContext.Parameters["stream-id"], out id))
			{
				//	Make sure we have access to this stream
				var feed = getEntity(id, AccessLevel.FullControl);
				var stream = Backend.Feeds.GetStreamByFeed(feed);
				if (stream is UserAccount)
				{
                    return new GetStreamStatusResponse { Disabled = ((UserAccount)stream).Disabled, PendingInvite = Backend.Accounts.IsInvitePending((UserAccount)stream) };
				}
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// The backend call takes the caller's account id and one scope chosen by stream kind: a
		/// user account id, a list id, or a primary feed filter id, with the other two slots null.
		/// tagIds is passed on as the raw query text, or empty when absent.
		/// </summary>
		[RestOperation(Method = "GET", UriTemplate = "/{stream-id}/GetTaskCompletionPercentage?taskFilter={task-filter}&tagIds={tagIds}")]
		public GetTaskCompletionPercentageResponse GetTaskCompletionPercentage()
		{
			var id = Guid.Empty;
			var tagIdsListInString = "";

			// A task filter of "everything", also when none is given, is passed on as an empty
			// string; any other value is passed lower-cased.
			var taskFilter = (RestContext.Parameters["task-filter"] ?? "everything").ToLower();

			if (RestContext.Parameters["tagIds"] != null)
			{
				tagIdsListInString = RestContext.Parameters["tagIds"];
			}
			var percentageResponse = new GetTaskCompletionPercentageResponse();

			if (resolveEntityId(RestContext.Parameters["stream-id"], out id))
			{
				//	Make sure we have access to this stream
				var feed = getEntity(id, AccessLevel.FullControl);
				var stream = Backend.Feeds.GetStreamByFeed(feed);
				if (stream is UserAccount)
				{
					percentageResponse.CompletionPercentage = Backend.Activities.GetTaskCompletionPercentage(PulseContext.Current.SecurityContext.Account.Id, ((Account)stream).Id, null, null, taskFilter == "everything" ? "" : taskFilter, tagIdsListInString);
				}
				else if (stream is ListDetail)
				{
					// ListDetail and ListSummary both pass their Id in the list slot.
					percentageResponse.CompletionPercentage = Backend.Activities.GetTaskCompletionPercentage(PulseContext.Current.SecurityContext.Account.Id, null, ((ListDetail)stream).Id, null, taskFilter == "everything" ? "" : taskFilter, tagIdsListInString);
				}
                else if (stream is ListSummary)
                {
                    percentageResponse.CompletionPercentage = Backend.Activities.GetTaskCompletionPercentage(PulseContext.Current.SecurityContext.Account.Id, null, ((ListSummary)stream).Id, null, taskFilter == "everything" ? "" : taskFilter, tagIdsListInString);
                }
				else
				{
                    // Any other stream kind is scoped by its primary feed filter.
                    percentageResponse.CompletionPercentage = Backend.Activities.GetTaskCompletionPercentage(PulseContext.Current.SecurityContext.Account.Id, null, null, Backend.Feeds.GetPrimaryFeedFilter(feed).FeedFilterId, taskFilter == "everything" ? "" : taskFilter, tagIdsListInString);
				}

				return percentageResponse;
			}

			Abort.NotFound();
			return null;
		}


        /// <summary>
        /// Resends the invite of a user stream, passing the request's custom message to
        /// Backend.Accounts.
        /// </summary>
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/invite")]
        public ResendInviteResponse ResendInvite(ResendInviteRequest request)
		{
            var id = Guid.Empty;

			if (resolveEntityId(RestContext.Parameters["stream-id"], out id))
			{
				//	Make sure we have access to this stream
				var feed = getEntity(id, AccessLevel.FullControl);
                var stream = Backend.Feeds.GetStreamByFeed(feed);
                // When Resend is false, or the stream is no user, nothing is sent and the call answers 404.
                if (request.Resend && stream is UserAccount)
                {
                    Backend.Accounts.ResendInvite((UserAccount)stream, request.CustomMessage);
                    return new ResendInviteResponse { };
                }
            }

            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// Enabled true enables the owning account and false disables it; any Account qualifies
        /// here, while GetStreamStatus reads only user accounts.
        /// </summary>
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/status")]
        public DisableStreamResponse DisableStream(DisableStreamRequest request)
        {
            var id = Guid.Empty;

            if (resolveEntityId(RestContext.Parameters["stream-id"], out id))
            {
                //	Make sure we have access to this stream
                var feed = getEntity(id, AccessLevel.FullControl);
                var stream = Backend.Feeds.GetStreamByFeed(feed);
                if(stream is Account)
                {
                    if (request.Enabled)
                    {
						Backend.Accounts.EnableAccount((Account)stream);
                    }
                    else
                    {
						Backend.Accounts.DisableAccount((Account)stream);
                    }

                    return new DisableStreamResponse { };
                }
            }

            Abort.NotFound();
            return null;
        }

	    /// <summary>
	    /// Deletion dispatches on what owns the feed: accounts go through Backend.Accounts with
	    /// Backend.Feeds passed along, pages and lists have their own deletes, and anything else is
	    /// deleted as an entity. Only forbidden and access-denied failures are mapped; others
	    /// propagate.
	    /// </summary>
	    [RestOperation(Method = "DELETE", UriTemplate = "/{stream-id}")]
        public DeleteStreamResponse DeleteStream()
	    {
		    var id = Guid.Empty;

            if (resolveEntityId(RestContext.Parameters["stream-id"], out id))
            {
            //	Make sure we have access to this stream
                var feed = getEntity(id, AccessLevel.FullControl);
                var stream = Backend.Feeds.GetStreamByFeed(feed);
                try
                {
                    if (stream is Account)
                    {
                        Backend.Accounts.Delete((Account) stream, Backend.Feeds);
                    }
                    else if (stream is PageSummary)
                    {
                        Backend.Feeds.DeletePage((PageSummary) stream);
                    }
                    else if (stream is ListSummary)
                    {
                        Backend.Feeds.DeleteList((ListSummary) stream);
                    }
                    else
                    {
                        Backend.Feeds.DeleteEntity(feed);
                    }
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
                return new DeleteStreamResponse { };
	        }

			Abort.NotFound();
			return null;
	    }

        /// <summary>
        /// Turns subscriptions into StreamItem entries, optionally keeping only those whose url
        /// equals filterUrl or whose type code equals filterType, both compared case-insensitively.
        /// Null entries and the caller's own feed are skipped. Entries are grouped by resolvedUrl,
        /// so filters on the same feed add their FeedInfo to one shared StreamItem.
        /// </summary>
        List<StreamItem> getSubscriptions( IEnumerable<IFeedFilter> subscriptions, string filterUrl = null, string filterType = null, Guid? accountId = null)
		{
			var streams = new List<StreamItem>();
			var streamsByUrl = new Dictionary<string, StreamItem>();

		    foreach (var subscription in subscriptions)
		    {
		        IFeed feed;
		        EntityType type;

		        var url = string.Empty;
		        var resolvedUrl = string.Empty;
		        var resolvedName = string.Empty;
		        var resolvedDescription = string.Empty;
		        var resolvedAvatarUrl = string.Empty;
		        var notifications = false;

                // The filter value page is accepted as another name for the group type code.
                if ( filterType != null && filterType.Equals("page", StringComparison.OrdinalIgnoreCase))
                {
                    filterType = "group";
                }

		        if (subscription != null && !(subscription is IFeed))
		        {
		            //	This is a feed filter
                    feed = Backend.Feeds.GetFeed(subscription.FeedId);
		            // The caller's own feed is never listed.
		            if (feed.FeedId == PulseContext.Current.SecurityContext.Account.FeedId)
		                continue;

		            type = Backend.Feeds.GetEntityType(feed.EntityTypeId);

		            resolvedUrl = createUrl("/" + feed.FeedId);
		            resolvedName = feed.Name;
		            resolvedDescription = subscription.Description;
		            resolvedAvatarUrl = createUrl("/" + feed.FeedId + "/avatar");
		            url = createUrl("/" + feed.FeedId + "/activities");
		            notifications = Backend.Feeds.IsNotificationEnabled(subscription);
		        }
		        else if (subscription is IFeed)
		        {
		            //	This is a smart feed filter
                    feed = (IFeed)subscription;
		            if (feed.FeedId == PulseContext.Current.SecurityContext.Account.FeedId)
		                continue;

		            type = Backend.Feeds.GetEntityType(((IFeed)subscription).EntityTypeId);

		            resolvedName = subscription.Name;
		            resolvedDescription = subscription.Description;
		            // Smart filters have no avatar, so their StreamItem gets null for it.
		            resolvedAvatarUrl = null;

		            resolvedUrl = createUrl("/" + feed.FeedId);
		            // An IFeed of the Search type links to its own activities; any other IFeed is
		            // treated as a phrase, and both URLs become a phrase search on its URL-encoded
		            // Name. Example: Name q3 plan gives /search/phrases?p=q3+plan.
		            if (type.Id == DatabaseConstants.EntityTypes.Search)
		            {
		                url = createUrl("/" + feed.FeedId + "/activities");
		            }
		            else
		            {
		                resolvedUrl = createUrl("/search/phrases?p=" + HttpUtility.UrlEncode(subscription.Name));
                        url = createUrl("/search/phrases?p=" + HttpUtility.UrlEncode(subscription.Name));
		            }

		        }
		        else
		        {
		            continue;
		        }
		        // filterUrl is compared with url, the activities or phrase-search address, not
		        // with resolvedUrl.
		        if ((filterUrl != null && string.Compare(filterUrl, url, StringComparison.InvariantCultureIgnoreCase) != 0) ||
		            (filterType != null && string.Compare(filterType, type.Code, StringComparison.InvariantCultureIgnoreCase) != 0))
		        {
					//	Filter out the requested URL and/or entity type
		            continue;
		        }

		        //	Populate the stream if it doesn't already exist
		        StreamItem stream;
		        // When a later filter hits the same resolvedUrl, the name, description and
		        // notifications of the first one seen are kept.
		        if (streamsByUrl.ContainsKey(resolvedUrl))
		        {
		            stream = streamsByUrl[resolvedUrl];
		        }
		        else
		        {
                    stream = new StreamItem(resolvedUrl, resolvedAvatarUrl, resolvedName, resolvedDescription,
                                        type.Code, notifications, new FeedInfo[0]);
                    streamsByUrl.Add(resolvedUrl, stream);
		        }

		        //	Expand system feeds to their children
		        if (type.Code == "system")
		        {
		            var children = new List<FeedInfo>();
                    // A system feed's Feeds list is replaced with its children as listed for
                    // accountId, which defaults to the caller's account.
                    foreach (var child in Backend.Feeds.ListFeedChildren(Backend.Feeds.GetFeed(subscription.FeedId), accountId ?? PulseContext.Current.SecurityContext.Account.Id))
		            {
		                children.Add(new FeedInfo(child.Name, createUrl("/" + child.FeedId)));
		            }

		            stream.Feeds = children.ToArray();
		        }
		        else
		        {
		            // Union keeps the existing entries, drops duplicates by FeedInfo's own
		            // equality, and appends this filter's name and url.
		            stream.Feeds = stream.Feeds.Union(
		                new[] {new FeedInfo(subscription.Name, url)}).ToArray();
		        }

		        streams.Add(stream);
		    }

			return streams;
		}

		/// <summary>
		/// Lists the users who follow the stream's primary feed filter as StreamItem entries of
		/// type user, in the order the backend returns them.
		/// </summary>
		[RestOperation(Method = "GET", UriTemplate = "/{stream-id}/subscribers?type={filter-type}")]
		public GetStreamListResponse GetSubscribers()
		{
			var streamId = Guid.Empty;
			if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
			{
				var subscribers = new List<UserAccount>();
				var feed = getEntity(streamId, AccessLevel.FullControl);
				// A null entity skips straight to NotFound.
				if (feed != null)
				{
					var feedFilter = Backend.Feeds.GetPrimaryFeedFilter(feed);

					subscribers = Backend.Feeds.ListUserFollowers(feedFilter);
					var result = new GetStreamListResponse();
					result.Streams = new StreamItem[subscribers.Count];
					for (var i=0; i<subscribers.Count; i++)
					{
						var sub = subscribers[i];
						// Each follower's feed is looked up for its URL only, so a follower the
						// caller cannot reach is listed too.
						var userFeed = Backend.Feeds.GetFeedByStream(sub);
			            var subFeedUrl = createUrl("/" + userFeed.FeedId);
						// The description slot carries the user's Title, and notifications come
						// from IsNotificationEnabled called on the user.
						result.Streams[i] = new StreamItem(subFeedUrl, 
						                               subFeedUrl + "/avatar", 
						                               sub.DisplayName, 
						                               sub.Title, 
						                               "user", 
						                               Backend.Feeds.IsNotificationEnabled(sub), 
						                               new FeedInfo[0]);
					}
					return result;
				}
			}
			Abort.NotFound();
			return null;
		}
	}
}
