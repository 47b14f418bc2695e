namespace Pulse.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Pulse.Data;

    public partial class StreamService : RestService
    {
        [RestOperation("POST", "/{stream-id}/activities")]
        public StatusUpdateResponse PostStatus(StatusUpdateRequest request)
        {
            // parse the stream ID (part of the request URL)
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId))
            {
                // Posting requires write access to the target stream.
                IFeed feed = getEntity(streamId, AccessLevel.Write);

                // if the target stream is a list
                ListSummary list = Backend.Feeds.GetStreamByFeed(feed) as ListSummary;

                // parse out the feed and action data from our composite status update request
                IFeedFilter feedFilter;

                // if a feed-id was specified, get the matching feed filter..
                if (RestContext.Parameters["feed-id"] != null)
                    feedFilter = Backend.Feeds.GetFeedFilter(new Guid(RestContext.Parameters["feed-id"]), AccessLevel.Write);
                else
                    // if we're currently working against a list, default to the 'My List" CQ..
                    if (list != null)
                        feedFilter = PulseContext.Current.FeedContext.MyFeed;
                    // otherwise just fetch the primary feed filter for the stream...
                    else
                        feedFilter = Backend.Feeds.GetPrimaryFeedFilter(getEntity(streamId, AccessLevel.Write));

                // if we are posting to a user's feed, that user must be able to view public content
                if (feed.EntityTypeId == DatabaseConstants.EntityTypes.User)
                {
                    // A user-type feed is expected to resolve to a UserAccount. Posting there
                    // requires that user to be able to view public content, and otherwise the
                    // result is 404.
                    UserAccount user = (UserAccount)Backend.Feeds.GetStreamByFeed(feed);
                    if (!Backend.Accounts.CanViewPublicContent(user))
                    {
                        Abort.NotFound();
                        return null;
                    }
                }

                // If they are posting to a group, the group page must exist
                if (feed.EntityTypeId == DatabaseConstants.EntityTypes.Group &&
                    Backend.Feeds.GetPageByFeedId(feed.FeedId) == null)
                {
                    Abort.NotFound();
                    return null;
                }

                // convert rich text content from the client into a portable format
                if (request.TextFormat == "rich")
                {
                    if (request.Title != null) request.Title = rewriteRichText(request.Title);
                    if (request.Text != null) request.Text = rewriteRichText(request.Text);
                }


                // the list of user accounts that the current user doesn't currently have access to in their @mentions
                List<UserAccount> rejectedMentions = new List<UserAccount>();

                // current user's access to the target stream. the current user is allowed to grant access to
                // the rejected users if they have access/entitlement manager rights..
                bool canGrantAccess = false;

                // Mentions are checked only when the client sets one of the two flags. Otherwise
                // the post goes through whatever it mentions.
                if (request.requireMentionAccess || request.grantMentionAccess)
                {
                    // determine if we can grant mention editor rights based on our current access rights against the feed..
                    canGrantAccess = Backend.Feeds.CanGrantAccess(feedFilter);

                    // if the feed is public, do a quick short circuit and don't bother doing access checks against
                    // the users..
                    if (!Backend.Feeds.IsPublic(feedFilter))
                    {
                        // if the current user cannot grant if requested, abort..
                        if (request.grantMentionAccess && !canGrantAccess)
                        {
                            Abort.AccessDenied();
                            return null;
                        }

                        // if they are posting a restrictive status update, evaluate the current list of @mentions
                        // and reject or accept them accordingly..
                        if (request.Text != null)
                        {
                            rejectedMentions = getRejectedMentions(feedFilter, request.Text);
                            // Nothing is posted here. The client gets the rejected users and
                            // whether it may grant access, and can resend with grantMentionAccess
                            // set.
                            if (request.requireMentionAccess && rejectedMentions.Any())
                                return new StatusUpdateResponse
                                {
                                    RejectedMentions = rejectedMentions.Select(u => new UserInfo(u.FeedId.ToString(), u.FirstName, u.LastName, u.Title, u.Location, u.Department, createUrl("/" + u.FeedId + "/avatar"), u.EmailAddress, u.Phone, u.Cell, createUrl("/" + u.FeedId), !u.Disabled)).ToArray(),
                                    CanGrantMentionAccess = canGrantAccess
                                };

                        }
                    }

                    // if the user isn't entitled to view content of another user's stream, check for incidental @mentions..
                    if (feed.EntityTypeId == DatabaseConstants.EntityTypes.User && request.Text != null)
                    {
                        // On a user's stream this check runs even if the feed is public. It
                        // replaces any list built above, and its response flags
                        // CustomersOnUserFeed.
                        rejectedMentions = getRejectedMentions(feedFilter, request.Text);
                        if (request.requireMentionAccess && rejectedMentions.Any())
                            return new StatusUpdateResponse
                            {
                                RejectedMentions = rejectedMentions.Select(u => new UserInfo(u.FeedId.ToString(), u.FirstName, u.LastName, u.Title, u.Location, u.Department, createUrl("/" + u.FeedId + "/avatar"), u.EmailAddress, u.Phone, u.Cell, createUrl("/" + u.FeedId), !u.Disabled)).ToArray(),
                                CustomersOnUserFeed = true
                            };
                    }
                }

                // if the current user has chosen to grant view rights to the persons @mentioned
                // and the list of rejected mentions isn't empty.. do so..
                if (canGrantAccess && request.grantMentionAccess && rejectedMentions.Any())
                {
                    // Access is granted before the activity is created, so the mentioned users can
                    // read it once it exists.
                    Access oldAccess = Backend.Feeds.GetFeedAccess(feed);

                    //clone existing access list
                    Access newAccess = new Access(oldAccess.PrincipalAccess.Select(x => new PrincipalAccess(x.Principal, x.Level)));

                    // A user already in the access list is not added twice, so their existing
                    // level stays.
                    foreach (UserAccount rejectedMention in rejectedMentions)
                        if (!newAccess.PrincipalAccess.Any(x => x.Principal.Id == rejectedMention.Id))
                            newAccess.PrincipalAccess.Add(new PrincipalAccess(rejectedMention));

                    Backend.Feeds.UpdateAccess(feed, newAccess);
                }

                // share the activity - custom type?
                StatusUpdateResponse response;
                Guid activityId;

                // Link handling is tried in this order: an explicit share, then links to this
                // service's images, files and videos, then a titled link stored as a linked file,
                // and finally a plain link share.
                if (request.Link != null)
                {
                    //if the link doesn't already start with a protocol, append "http://" so that it can be parsed
                    if (request.Link.IndexOf("://") == -1)
                        request.Link = "http://" + request.Link;
                    if (request.Type == "share")
                    {
                        activityId = Backend.Activities.ShareActivity((TopLevelActivity)getActivityByUrl(request.Link), request.Text, feedFilter.FeedFilterId);
                        response = new StatusUpdateResponse(activityId.ToString());
                    }
                    else if (new UriTemplate("/{stream-id}/images/{image-id}").Match(RestOperationContext.Current.BaseUrl, new Uri(request.Link)) is UriTemplateMatch)
                    {
                        // The link is matched against this service's base URL, so only image URLs
                        // of this API resolve to an image id.
                        response = new StatusUpdateResponse(Backend.Activities.ShareText(request.Text, feedFilter.FeedFilterId, null, Guid.Parse(new UriTemplate("/{stream-id}/images/{image-id}").Match(RestOperationContext.Current.BaseUrl, new Uri(request.Link)).BoundVariables["image-id"]), null, null, request.SourceId, null).ToString());
                    }
                    else if (new UriTemplate("/{stream-id}/files/{file-id}").Match(RestOperationContext.Current.BaseUrl, new Uri(request.Link)) is UriTemplateMatch)
                    {
                        response = new StatusUpdateResponse(Backend.Activities.ShareText(request.Text, feedFilter.FeedFilterId, null, null, Guid.Parse(new UriTemplate("/{stream-id}/files/{file-id}").Match(RestOperationContext.Current.BaseUrl, new Uri(request.Link)).BoundVariables["file-id"]), null, request.SourceId, null).ToString());
                    }
                    else if (new UriTemplate("/{stream-id}/videos/{video-id}").Match(RestOperationContext.Current.BaseUrl, new Uri(request.Link)) is UriTemplateMatch)
                    {
                        response = new StatusUpdateResponse(Backend.Activities.ShareText(text: request.Text, feedFilterId: feedFilter.FeedFilterId, streamId: null, videoId: Guid.Parse(new UriTemplate("/{stream-id}/videos/{video-id}").Match(RestOperationContext.Current.BaseUrl, new Uri(request.Link)).BoundVariables["video-id"]), sourceId: request.SourceId, activityStreamId: null).ToString());
                    }
                    else if (request.Title != null)
                    {
                        //if the link doesn't already start with a protocol, append "http://" so that it is clickable
                        string url = request.Link;
                        if (url.IndexOf("://") == -1)
                            url = "http://" + url;

                        //create the linked file 
                        LinkedFile file = new LinkedFile(Guid.NewGuid(), request.Title, "application/unknown", DateTime.UtcNow, PulseContext.Current.SecurityContext.Account, url);
                        // The linked file must exist before ShareText can refer to file.Id.
                        Backend.Files.Create(file);

                        //share the file
                        response = new StatusUpdateResponse(Backend.Activities.ShareText(request.Text, feedFilter.FeedFilterId, null, null, file.Id, null, request.SourceId, null).ToString());
                    }
                    else
                    {
                        activityId = Backend.Activities.ShareLink(request.Text, request.Link, request.Picture, feedFilter.FeedFilterId, request.SourceId);
                        response = new StatusUpdateResponse(activityId.ToString());
                    }
                }
                else if (!string.IsNullOrEmpty(request.Type) && request.Type.Equals("question", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only "question" is matched case-insensitively. The other type names must
                    // match exactly.
                    activityId = Backend.Activities.CreateQuestion(request.Text, request.Html, feedFilter.FeedFilterId);
                    response = new StatusUpdateResponse(activityId.ToString());
                }
                else if (request.Type == "article")
                {
                    activityId = Backend.Activities.ShareArticle(request.Title, request.Text, request.Html, feedFilter.FeedFilterId, null, request.SourceId);
                    response = new StatusUpdateResponse(activityId.ToString());
                }
                else if (request.Type == "task")
                {
                    // Enum.Parse is case-sensitive and throws on an unknown importance name. The
                    // due date is parsed with Convert.ToDateTime, which uses the current culture.
                    activityId = Backend.Activities.ShareTask(request.Title, request.Text, request.Importance != null
                                                                                                ? (Importance)Enum.Parse(typeof(Importance), request.Importance)
                                                                                                : Importance.Normal,
                                                                                                (!string.IsNullOrEmpty(request.Due)) ? (DateTime?)Convert.ToDateTime(request.Due) : null,
                                                                                                feedFilter.FeedFilterId, null, request.SourceId);
                    response = new StatusUpdateResponse(activityId.ToString());
                }
                else if (request.Type == "verb")
                {
                    IFeed referencedEntity = getEntityByUrl(request.SubjectUrl, AccessLevel.Read);
                    if (referencedEntity == null)
                        throw CreateException("The referenced entity was not found", HttpStatusCode.BadRequest);

                    Verb verb = Backend.Feeds.GetVerb(request.Verb);
                    IFeed directObject = null;

                    if (request.DirectObjectUrl != null)
                    {
                        directObject = getEntityByUrl(request.DirectObjectUrl, AccessLevel.Read);
                        if (directObject == null)
                            throw CreateException("The referenced entity was not found", HttpStatusCode.BadRequest);
                    }

                    // The verb is checked after both entity lookups, so a missing entity is
                    // reported before an unknown verb.
                    if (verb == null)
                        throw CreateException("Unknown verb", HttpStatusCode.BadRequest);

                    //call database
                    activityId = Backend.Activities.ShareAction(
                        Backend.Feeds.GetStreamByFeed(referencedEntity.FeedId),
                        verb,
                        directObject != null ? Backend.Feeds.GetStreamByFeed(directObject.FeedId) : null,
                        feedFilter.FeedFilterId, null, request.SourceId);
                    response = new StatusUpdateResponse(activityId.ToString());
                }
                else if (request.Type == "custom")
                {
                    Guid? refAccountIdVal = null;

                    // if an account was specified with the custom activity, look up that account and associate
                    // it with the new activity..
                    if (!string.IsNullOrWhiteSpace(request.ReferencedAccount))
                    {
                        // If the name is not found as given, it is retried without its prefix, so
                        // "domain\name" becomes "name". If neither is found, the activity is
                        // created with no referenced account.
                        Account account = Backend.Accounts.GetLinkedAccount("AccountProvider/Name", request.ReferencedAccount, DatabaseConstants.AuthenticationProviders.Any);

                        if (account == null && request.ReferencedAccount.Contains('\\'))
                            account = Backend.Accounts.GetLinkedAccount("AccountProvider/Name", request.ReferencedAccount.Substring(request.ReferencedAccount.IndexOf('\\') + 1), DatabaseConstants.AuthenticationProviders.Any);

                        if (account != null)
                            refAccountIdVal = account.Id;
                    }

                    activityId = Backend.Activities.ShareCustomActivity(request.Text, feedFilter.FeedFilterId, refAccountIdVal, request.SourceId);
                    response = new StatusUpdateResponse(activityId.ToString());
                }
                else
                {
                    // regular share - no link, not type?  
                    activityId = Backend.Activities.ShareText(request.Text, feedFilter.FeedFilterId, null, null, null, null, request.SourceId);
                    response = new StatusUpdateResponse(activityId.ToString());
                }


                // if we're in the scope of a list, also associate the feed filter with the created activity
                if (list != null)
                    Backend.Activities.AddToList(Backend.Activities.GetSingleActivity(new Guid(response.Id), true, true), list);
                
                //assign tasks - if any
                List<Guid> colAssignFeedIds = new List<Guid>();
                
                if (request.assignedTo != null)
                {
                    // Distinct ignores case, so links that differ only in case yield the feed id
                    // once.
                    foreach (string item in request.assignedTo.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        // The URL is lowercased first, so "/Streams/" and "/streams/" are both
                        // found.
                        string lowerUrl = item.ToLower();

                        int streamsIndex = lowerUrl.IndexOf("/streams/");
                        string feedIdText = lowerUrl.Substring(streamsIndex + 9, lowerUrl.Length - streamsIndex - 9);
                        colAssignFeedIds.Add(new Guid(feedIdText));
                    }
                }

                // subscribe each new assignee to the created task and record the assignments
                Pulse.Activity createdActivity = Backend.Activities.GetSingleActivity(new Guid(response.Id));
                // Assignments apply only when the created activity is a task. For other types,
                // assignedTo is parsed but has no effect.
                if (createdActivity is TaskActivity)
                {
                    List<Account> assignedToAccounts = new List<Account>();
                    foreach (Guid feedId in colAssignFeedIds)
                    {
                        // Feeds already assigned on the task are skipped, so a repeated id does
                        // not create a second assignment record.
                        if (!((TaskActivity)createdActivity).ActivityAssignments.Any(x => x.AssignedToAccount.FeedId == feedId))
                        {
                            var assignedToAccount = Backend.Accounts.GetAccountByFeed(feedId);
                            assignedToAccounts.Add(assignedToAccount);

                            // Assignees must fit the target stream. On a user stream they must be
                            // able to view public content, and on a group page they need read
                            // access. Either failure throws before any assignment is recorded.
                            var targetStream = Backend.Feeds.GetStreamByFeed(feed);
                            if (targetStream is UserAccount && !Backend.Accounts.CanViewPublicContent(assignedToAccount))
                            {
                                throw new ValidationPulseException("Cannot assign a customer (" + assignedToAccount.DisplayName + ") to this task.");
                            }

                            if (targetStream is PageSummary && !Backend.Feeds.CanAccess(AccessLevel.Read, (PageSummary)targetStream, assignedToAccount))
                            {
                                throw new ValidationPulseException("The user (" + assignedToAccount.DisplayName + ") does not have access to this group.");
                            }

                            try
                            {
                                // A duplicate subscription is expected when assignments race, so
                                // it is swallowed and the loop continues.
                                Backend.Activities.SubscribeToActivity(createdActivity.Id, assignedToAccount.Id);
                            }
                            catch (DuplicateActionPulseException)
                            {
                                // ignore when we have a race condition with
                                // simultaneous task assignments
                            }
                        }
                    }
                    // This runs even when no new assignees were found, in which case the list
                    // passed in is empty.
                    Backend.Activities.CreateActivityAssignments((TaskActivity)createdActivity, PulseContext.Current.SecurityContext.Account, DateTime.UtcNow, assignedToAccounts);
                }

                // if the status update contains tags, add them to it
                if (request.TagNames != null && request.TagNames.Length > 0)
                {
                    // add each tag by name to the newly created activity...
                    foreach (string tag in request.TagNames)
                    {
                        // Each tag is a list, created if it does not already exist, and the
                        // activity is added to it.
                        ListSummary listTag = Backend.Feeds.CreateOrGetList(tag);

                        // associate with each tag..
                        Backend.Activities.AddToList(Backend.Activities.GetSingleActivity(new Guid(response.Id), true, true), listTag);
                    }
                }

                // The 201 status and Location header are set only for web requests. Other callers
                // just get the response object.
                if (RestContext.IsWebRequest)
                {
                    Response.StatusCode = HttpStatusCode.Created;
                    Response.Headers["Location"] = createUrl("/" + streamId + "/activities/" + response.Id);
                }

                return response;
            }

            // the stream-id specified in the url doesn't refer to a stream or activity..
            Abort.NotFound();
            return null;
        }

        // consolidated method to build up the rejected mentions list..
        private List<UserAccount> getRejectedMentions(IFeedFilter feed, string text)
        {
            var rejectedMentions = new List<UserAccount>();

            // A user mentioned several times is reported once, in the order of first mention. Only
            // users without read access to the feed are kept.
            foreach (UserAccount mentionedUser in _textMentionsParser.GetMentions<UserAccount>(text, x => TextMentionsParser.GetUserAccount(x, this.Backend.Accounts, false)))
                if (!Backend.Feeds.CanAccess(AccessLevel.Read, feed, mentionedUser)
                    && !rejectedMentions.Any(x => x.Id == mentionedUser.Id))
                    rejectedMentions.Add(mentionedUser);

            return rejectedMentions;
        }

        [RestOperation("POST", "/{stream-id}/activities/{question-id}/answers")]
        public CreateAnswerResponse CreateAnswer(CreateAnswerRequest request)
        {
            Guid streamId;
            resolveEntityId(RestContext.Parameters["stream-id"], out streamId);

            // parse stream of requesting context
            IFeed feed = getEntity(streamId, AccessLevel.Write);

            // parse the question ID from the URL..
            Guid questionId;
            // question-id must be a plain GUID, unlike stream-id, which goes through
            // resolveEntityId.
            if (Guid.TryParse(RestContext.Parameters["question-id"], out questionId))
            {
                // parse the stream id for this answer..
                IFeedFilter feedFilter = getFeedByActivityId(questionId, AccessLevel.Write);

                // the list of user accounts that the current user doesn't currently have access to in their @mentions
                List<UserAccount> rejectedMentions = new List<UserAccount>();

                // convert rich text content from the client into a portable format
                request.Text = rewriteRichText(request.Text);

                // current user's access to the target stream. the current user is allowed to grant access to
                // the rejected users if they have access/entitlement manager rights..
                bool canGrantAccess = false;

                if (request.requireMentionAccess || request.grantMentionAccess)
                {
                    // determine if we can grant mention editor rights based on our current access rights against the feed..
                    canGrantAccess = Backend.Feeds.CanGrantAccess(feedFilter);

                    // if the feed is public, do a quick short circuit and don't bother doing access checks against
                    // the users..
                    if (!Backend.Feeds.IsPublic(feedFilter))
                    {
                        // if the current user cannot grant if requested, abort..
                        if (request.grantMentionAccess && !canGrantAccess)
                        {
                            Abort.AccessDenied();
                            return null;
                        }

                        // if they are posting a restrictive status update, evaluate the current list of @mentions
                        // and reject or accept them accordingly..
                        rejectedMentions = getRejectedMentions(feedFilter, request.Text);
                        if (request.requireMentionAccess && rejectedMentions.Any())
                            return new CreateAnswerResponse
                            {
                                RejectedMentions = rejectedMentions.Select(u => new UserInfo(u.FeedId.ToString(), u.FirstName, u.LastName, u.Title, u.Location, u.Department, createUrl("/" + u.FeedId + "/avatar"), u.EmailAddress, u.Phone, u.Cell, createUrl("/" + u.FeedId), !u.Disabled)).ToArray(),
                                CanGrantMentionAccess = canGrantAccess
                            };
                    }
                }

                // parse out the answer ID..
                Guid answerId = Guid.Empty;

                // if the current user has chosen to grant view rights to the persons @mentioned
                // and the list of rejected mentions isn't empty.. do so..
                try
                {
                    // The access grant and the answer are inside one SnapshotTransaction delegate,
                    // so they run in the same transaction.
                    Nordetra.Data.Retry.SnapshotTransaction(() =>
                    {
                        if (canGrantAccess && request.grantMentionAccess && rejectedMentions.Any())
                        {
                            Access oldAccess = Backend.Feeds.GetFeedAccess(feed);
                            Access newAccess = new Access(oldAccess.PrincipalAccess.Select(x => new PrincipalAccess(x.Principal, x.Level)));
                            foreach (UserAccount rejectedMention in rejectedMentions)
                                if (!newAccess.PrincipalAccess.Any(x => x.Principal.Id == rejectedMention.Id))
                                    newAccess.PrincipalAccess.Add(new PrincipalAccess(rejectedMention));

                            Backend.Feeds.UpdateAccess(feed, newAccess);
                        }

                        // post the new answer..
                        answerId = Backend.Activities.CreateAnswer(questionId, request.Text, request.SourceId);
                    });
                }
                catch (NotFoundPulseException e)
                {
                    // Backend errors are mapped to HTTP results: not found becomes 404 with the
                    // message, and forbidden and access denied become their own aborts.
                    throw CreateException(e.Message, HttpStatusCode.NotFound, e);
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

                // return a 201 Created result and location to the created answer..
                Response.StatusCode = HttpStatusCode.Created;
                // The Location header is built from the URL's stream id and question id plus the
                // new answer id.
                Response.Headers["Location"] = createUrl("/" + streamId + "/activities/" + questionId + "/answers/" + answerId);
            }
            else
            {
                // stream-id specified in url isn't a stream or an activity..
                Abort.NotFound();
                return null;
            }

            // return a response..
            return new CreateAnswerResponse();
        }

        [RestOperation("POST", "/{stream-id}/activities/{question-id}/answers/{answer-id}/votes")]
        public CreateVoteResponse CreateVote(CreateVoteRequest request)
        {
            Guid streamId;
            Guid answerId;

            // answerId first holds the question id, to load the question. It is overwritten below
            // with the answer-id parameter.
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId) &&
                Guid.TryParse(RestContext.Parameters["question-id"], out answerId))
            {
                // get the question that holds the answer being voted on
                Pulse.Activity activity = Backend.Activities.GetSingleActivity(answerId);

                // If the question does not exist or answer-id is not a GUID, the request falls
                // through to 404.
                if (activity != null && Guid.TryParse(RestContext.Parameters["answer-id"], out answerId))
                {
                    int vote = voteToInt(request.Vote);

                    try
                    {
                        // A vote value of zero removes the current vote. A positive value records
                        // an up vote and a negative value a down vote.
                        if (vote == 0)
                            Backend.Activities.DeleteActivityVote(answerId);
                        else
                            Backend.Activities.CreateActivityVote(answerId, vote > 0, request.SourceId);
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
                    catch (NotFoundPulseException e)
                    {
                        throw CreateException(e.Message, HttpStatusCode.NotFound, e);
                    }
                    catch (DuplicateActionPulseException e)
                    {
                        // Voting twice is reported as 403 Forbidden.
                        throw CreateException(e.Message, HttpStatusCode.Forbidden, e);
                    }
                    catch (NoActionPulseException) { }
                    return new CreateVoteResponse();
                }
            }

            Abort.NotFound();
            return null;
        }

        [RestOperation("GET", "/{stream-id}/activities/{activity-id}/invites")]
        public GetActivityInvitesResponse GetActivityInvites()
        {
            // parse the stream ID (part of the request URL)
            Guid streamId, activityId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId) &&
                resolveEntityId(RestContext.Parameters["activity-id"], out activityId))
            {
                // find the activity..
                Pulse.Activity activity = getSingleActivityEnsureAccess(activityId);
                // A missing activity, or one the caller may not see, gives 404.
                if (activity != null)
                {
                    List<Invite> invites = Backend.Feeds.ListInvites(activity);
                    // Only invitees that are user accounts are returned. Other invited accounts
                    // are filtered out by OfType.
                    return new GetActivityInvitesResponse { Users = invites.Select(y => y.Account).OfType<UserAccount>().Select(u => new UserInfo(u.FeedId.ToString(), u.FirstName, u.LastName, u.Title, u.Location, u.Department, createUrl("/" + u.FeedId + "/avatar"), u.EmailAddress, u.Phone, u.Cell, createUrl("/" + u.FeedId), !u.Disabled)).ToArray() };
                }
            }

            Abort.NotFound();
            return null;
        }

        private IFeed getEntityByUrl(string url, AccessLevel minimumAccessLevel = AccessLevel.Write)
        {
            // A path starting with "/" is made absolute by appending it after RestContext.BaseUrl
            // plus "/..", so it resolves one level above the base URL.
            if (url.StartsWith("/"))
                url = RestContext.BaseUrl + "/.." + url;

            UriTemplate template = new UriTemplate("/{stream-id}");

            UriTemplateMatch uriMatch = template.Match(RestOperationContext.Current.BaseUrl, new Uri(url));

            Guid streamId;
            // The result is null when the URL does not match "/{stream-id}" or the id is not a
            // GUID. Callers turn null into a 400 response.
            if (uriMatch != null && Guid.TryParse(uriMatch.BoundVariables["stream-id"], out streamId))
            {
                return getEntity(streamId, minimumAccessLevel);
            }

            return null;
        }
    }
}
