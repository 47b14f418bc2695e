/*
 * Serves the stream service's REST endpoints for avatar images, a user's custom apps, online
 * presence and direct messages. An avatar request resolves the stream to a group, account, page or
 * list and picks the backend avatar id and byte loader for it. getImageStream then sets caching
 * headers, answers conditional requests, serves a cached rendering from disk or else loads,
 * resizes, caches and returns the image. The message endpoints parse sequence cursors, query the
 * backend and build Previous/Next links from the first and last sequences returned. CreateMessage
 * posts into a known conversation or checks recipients and gets a conversation for them.
 */
namespace Pulse.Services
{
    using System;
    using System.Collections.Generic;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Web;
    using Pulse.Data;

    public partial class StreamService : RestService
    {
        /// <summary>
        /// Gets an image file for the specified user, based on the version.
        /// </summary>
        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/avatar?v={version}&size={size}&nocache={no-cache}")]
        [AuthenticationRequirement(AuthenticationRequirement.None)]
        public Stream GetAvatar()
        {
            // feedId receives the Guid resolved from the stream-id route value; if that fails the
            // request ends with Not Found.
            Guid feedId;

            if (!resolveEntityId(RestContext.Parameters["stream-id"], out feedId))
            {
                Abort.NotFound();
                return null;
            }

            // Groups have no stored avatar: the image is requested with Guid.Empty and a loader
            // that returns null, so getBitmapOrDefault falls back to the built-in empty profile
            // picture. Every group therefore shares one cache entry keyed by the empty Guid, and
            // no-cache is not read on this path.
            if (Backend.Accounts.GetGroup(feedId) != null)
            {
                string groupContentType;
                Stream groupImage = getImageStream(Guid.Empty, RestContext.Parameters["size"], () => null, out groupContentType);
                Response.SetContentType(groupContentType);
                return groupImage;
            }

            // The feed is fetched with Get access before its stream is looked up; the stream's
            // runtime type (Account, Page, PageSummary, ListDetail or ListSummary) picks which
            // backend avatar calls are used below.
            IFeed feed = getEntity(feedId, AccessLevel.Get);
            IHasFeed stream = Backend.Feeds.GetStreamByFeed(feed.FeedId);
            DateTime modified;

            bool noCache;
            // A missing or unparsable no-cache value leaves noCache false, because bool.TryParse
            // sets its out value to false on failure.
            bool.TryParse(RestContext.Parameters["no-cache"], out noCache);
            string size = RestContext.Parameters["size"];

            string contentType;
            // Default content type; each branch that returns an image replaces it with the type
            // getImageStream reports through its out parameter.
            Response.SetContentType("image/png");

            // The caller's own feed is matched first; this branch casts stream to Account, so it
            // relies on the caller's feed resolving to an Account object.
            if (PulseContext.Current.SecurityContext.Account != null && feedId == PulseContext.Current.SecurityContext.Account.FeedId)
            {
                // I'm getting my own image, so use the account service.
                var id = Backend.Feeds.GetAccountAvatarId(((Account)stream).Id, out modified);

                // The byte loader is a lambda, so stored avatar bytes are fetched only when no
                // cached rendering for this id and size exists.
                Stream s = getImageStream(id, size, () => Backend.Feeds.GetAccountAvatarBytes(((Account)stream).Id), out contentType, noCache);
                Response.SetContentType(contentType);
                return s;
            }
            else if (stream is Account)
            {
                var id = Backend.Feeds.GetAccountAvatarId(((Account)stream).Id, out modified);

                Stream s = getImageStream(id, size, () => Backend.Feeds.GetAccountAvatarBytes(((Account)stream).Id), out contentType, noCache);
                Response.SetContentType(contentType);
                return s;
            }
            else if (stream is Page)
            {
                // Pages use the page avatar calls keyed by the page id; the PageSummary branch
                // below differs only in the cast.
                var id = Backend.Feeds.GetPageAvatarId(((Page)stream).Id, out modified);

                Stream s = getImageStream(id, size, () => Backend.Feeds.GetPageAvatarBytes(((Page)stream).Id), out contentType, noCache);
                Response.SetContentType(contentType);
                return s;
            }
            else if (stream is PageSummary)
            {
                var id = Backend.Feeds.GetPageAvatarId(((PageSummary)stream).Id, out modified);

                Stream s = getImageStream(id, size, () => Backend.Feeds.GetPageAvatarBytes(((PageSummary)stream).Id), out contentType, noCache);
                Response.SetContentType(contentType);
                return s;
            }
            else if (stream is ListDetail)
            {
                // Lists use the list avatar calls keyed by the list id; the ListSummary branch
                // below differs only in the cast.
                var id = Backend.Feeds.GetListAvatarId(((ListDetail)stream).Id, out modified);

                Stream s = getImageStream(id, size, () => Backend.Feeds.GetListAvatarBytes(((ListDetail)stream).Id), out contentType, noCache);
                Response.SetContentType(contentType);
                return s;
            }
            else if (stream is ListSummary)
            {
                var id = Backend.Feeds.GetListAvatarId(((ListSummary)stream).Id, out modified);

                Stream s = getImageStream(id, size, () => Backend.Feeds.GetListAvatarBytes(((ListSummary)stream).Id), out contentType, noCache);
                Response.SetContentType(contentType);
                return s;
            }

            // A stream of any other type has no avatar source, so the request ends with Not Found.
            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// Builds the image response for one id in this order: cache file names, ETag and cache
        /// headers, the If-None-Match check, a cached JPEG then PNG outside the lock, the same
        /// lookups under _imageLock, then load, size checks, render, cache and return. size,
        /// maxHeight and maxWidth are numeric strings, with "max" also allowed for size.
        /// </summary>
        private Stream getImageStream(Guid id, string size, Func<Tuple<string, byte[]>> getBitmap, out string contentType, bool noCache = false, string maxWidth = null, string maxHeight = null, bool download = false)
        {
            // Cache key example: id X, size "48", no maxHeight or maxWidth and download false give
            // X-size-48-mh-mwFalse.png, since null strings concatenate as empty and the bool
            // prints as False. Both names are null when no cache folder is configured, which turns
            // disk caching off.
            string cacheFileName = _imageCacheFolder == null ? null : Path.Combine(_imageCacheFolder, id.ToString() + "-size-" + size + "-mh" + maxHeight + "-mw" + maxWidth + download + ".png");
            string cacheFileNameJpeg = _imageCacheFolder == null ? null : Path.Combine(_imageCacheFolder, id.ToString() + "-size-" + size + "-mh" + maxHeight + "-mw" + maxWidth + download + ".jpeg");

            // The ETag is the bare id, so it is the same for every size of one image; the
            // If-None-Match check below compares against this exact string.
            Response.SetETag(id.ToString());

            if (noCache)
            {
                // max-age=0 with must-revalidate makes the client check back on every use, which
                // then meets the ETag and If-Modified-Since checks.
                Response.Headers["Cache-Control"] = "private,max-age=0,must-revalidate";
            }
            else
            {
                // ImageMaxAge from configuration is appended as the number of seconds the client
                // may reuse the image without asking.
                Response.Headers["Cache-Control"] = "private,max-age="+ PulseConfiguration.Current.ImageMaxAge;
            }

            //Should be in HTTP format not ISO8601
            Response.Headers["Date"] = DateTime.Now.ToUniversalTime().ToString("r");

            // Provisional Last-Modified; writeJpeg and writePng replace it with the cache file's
            // creation time, and a fresh render sets it again.
            Response.SetLastModified(DateTime.Now);
            // Each entity tag the client sends is compared with the id string; a match aborts with
            // Not Modified before any file or backend access.
            if (Request.GetIfNoneMatch() != null)
            {
                foreach (var etag in Request.GetIfNoneMatch())
                {
                    if (id.ToString() == etag)
                    {
                        Abort.NotModified();
                    }
                }
            }

            // Fast path without the lock: an existing JPEG rendering wins over a PNG one with the
            // same key.
            if (cacheFileNameJpeg != null && File.Exists(cacheFileNameJpeg))
            {
               // The cached file is returned as an open file stream, unless writeJpeg first ends
               // the request with Not Modified.
               return writeJpeg(id, download, cacheFileNameJpeg, out contentType);
            }

            if (cacheFileName != null && File.Exists(cacheFileName))
            {
                return writePng(id, download, cacheFileName, out contentType);
            }

            // filename collisions could happen here.
            lock (_imageLock)
            {
                // give priority to jpeg if it's there
                if (cacheFileNameJpeg != null && File.Exists(cacheFileNameJpeg))
                {
                    // Finding the file here, inside the lock, means another request wrote it while
                    // this one waited, so it is served rather than rendered a second time.
                    return writeJpeg(id, download, cacheFileNameJpeg, out contentType);
                }

                // but check if png is there if jpeg ain't
                if (cacheFileName != null && File.Exists(cacheFileName))
                {
                    return writePng(id, download, cacheFileName, out contentType);
                }

                // A null result from the loader, which is always the case for groups, is replaced
                // by the built-in empty profile PNG.
                var resize = getBitmapOrDefault(getBitmap, () => new Tuple<string, byte[]>("image/png", Resources.EmptyProfile));
                int targetHeightSize = 0;
                int targetWidthSize = 0;
                int targetMaxSize = 0;


                // Provisional type from the source; SaveImage overwrites it with the type of the
                // bytes it actually produces.
                contentType = resize.Item1;

                if (maxWidth != null)
                {
                    // Values are parsed as double and truncated, so "120.9" becomes 120; a
                    // non-numeric value makes double.Parse throw.
                    targetWidthSize = (int)double.Parse(maxWidth);
                }

                if (targetWidthSize > MaxImageSize)
                {
                    throw CreateException(string.Format("The maximum size allowed for an image rescale is {0}.", MaxImageSize));
                }

                if (maxHeight != null)
                {
                    // maxHeight feeds targetMaxSize, the bound that SaveImage receives next to the
                    // width bound.
                    targetMaxSize = (int)double.Parse(maxHeight);
                }

                if (targetMaxSize > MaxImageSize)
                {
                    throw CreateException(string.Format("The maximum size allowed for an image rescale is {0}.", MaxImageSize));
                }

                // A numeric size overrides maxHeight: for size "64" and maxHeight "200"
                // targetMaxSize becomes 64. With size null or "max" the maxHeight bound stays, or
                // 0 when that is absent too.
                if (size != null && size != "max")
                {
                    targetMaxSize = targetHeightSize = (int)double.Parse(size);
                }

                // Every requested dimension is checked against MaxImageSize before any decoding or
                // encoding work starts.
                if (targetHeightSize > MaxImageSize)
                {
                    throw CreateException(string.Format("The maximum size allowed for an image rescale is {0}.", MaxImageSize));
                }

                // A bound of 0 is what SaveImage receives when the request gave none for that
                // dimension.
                byte[] image = ImageUtility.SaveImage(resize.Item2, out contentType, targetWidthSize, targetMaxSize, "auto", !download);

                Response.SetContentType(contentType);

                // When the encoder produced JPEG the rendering is stored under the .jpeg name,
                // which both cache lookups above try first.
                if (contentType == "image/jpeg")
                {
                    cacheFileName = cacheFileNameJpeg;
                }

                if (cacheFileName != null)
                {
                    try
                    {
                        // A failed write is ignored: the response still carries the rendered
                        // bytes, and a later request simply renders again.
                        File.WriteAllBytes(cacheFileName, image);
                    }
                    catch (IOException)
                    {
                    }
                }

                // Last-Modified is the render time here; requests later served from the cache file
                // use its creation time instead.
                Response.SetLastModified(DateTime.Now);

                // No cache folder is configured, so the rendered bytes go back in a read-only
                // MemoryStream.
                if (cacheFileName == null)
                {
                    var stream = new MemoryStream(image, false);
                    stream.Position = 0;

                    if (download)
                    {
                        // The attachment file name's extension follows the content type the
                        // encoder produced.
                        if (contentType == "image/png")
                        {
                            Response.Headers.Add("content-disposition", "attachment; filename=image.png");
                        }
                        else
                        {
                            Response.Headers.Add("content-disposition", "attachment; filename=image.jpeg");
                        }
                    }

                    return stream;
                }

                else
                {
                    if (download)
                    {
                        if (contentType == "image/png")
                        {
                            Response.Headers.Add("content-disposition", "attachment; filename=image.png");
                        }
                        else
                        {
                            Response.Headers.Add("content-disposition", "attachment; filename=image.jpeg");
                        }
                    }

                    // The cache file was written, or the write failed; either way the in-memory
                    // bytes are returned instead of reading the file back.
                    return new MemoryStream(image, false) { Position = 0 };
                }
            }
        }

        /// <summary>
        /// Serves a cached JPEG rendering; the file's creation time is both the Last-Modified value
        /// and the basis of the If-Modified-Since check.
        /// </summary>
        private Stream writeJpeg(Guid id, bool download, string cacheFileNameJpeg, out string contentType)
        {
            contentType = "image/jpeg";

            var lastMod = new FileInfo(cacheFileNameJpeg).CreationTimeUtc;

            if (Request.GetIfModifiedSince().HasValue)
            {
                // Creation time is cut to whole seconds because HTTP dates carry no fractions: a
                // file created 10.73 s past a minute compares as 10.00 s, so a client echoing the
                // Last-Modified it received counts as current. Any conditional request for the
                // empty-id image is answered Not Modified.
                if ((Request.GetIfModifiedSince().Value.ToUniversalTime() >= lastMod.AddTicks(-(lastMod.Ticks % TimeSpan.TicksPerSecond))) || (id == Guid.Empty))
                {
                    Abort.NotModified();
                }
            }

            Response.SetLastModified(lastMod);

            if (download)
            {
                Response.Headers.Add("content-disposition", "attachment; filename=image.jpg");
            }

            // x-cache: cached marks responses that were served from the disk cache.
            Response.Headers.Add("x-cache", "cached");
            return File.OpenRead(cacheFileNameJpeg);
        }

        /// <summary>
        /// PNG counterpart of writeJpeg, with the same whole-second If-Modified-Since rule.
        /// </summary>
        private Stream writePng(Guid id, bool download, string cacheFileName, out string contentType)
        {
            contentType = "image/png";
            var lastMod = new FileInfo(cacheFileName).CreationTimeUtc;

            if (Request.GetIfModifiedSince().HasValue)
            {
                if ((Request.GetIfModifiedSince().Value.ToUniversalTime() >= lastMod.AddTicks(-(lastMod.Ticks % TimeSpan.TicksPerSecond))) || (id == Guid.Empty))
                {
                    Abort.NotModified();
                }
            }

            Response.SetLastModified(lastMod);

            if (download)
            {
                Response.Headers.Add("content-disposition", "attachment; filename=image.png");
            }

            Response.Headers.Add("x-cache", "cached");
            return File.OpenRead(cacheFileName);
        }

        /// <summary>
        /// Runs the primary loader and calls the default loader only when the primary one returns
        /// null.
        /// </summary>
        private Tuple<string, byte[]> getBitmapOrDefault(Func<Tuple<string, byte[]>> get, Func<Tuple<string, byte[]>> getDefault)
        {
            var image = get();
            if (image == null)
            {
                image = getDefault();
            }
            return image;
        }

        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/customapps")]
        public GetCustomAppsResponse GetCustomApps()
        {
            Guid streamId;
            resolveEntityId(RestContext.Parameters["stream-id"], out streamId);
            // Only the owner may read: the account behind the stream must have the caller's feed
            // id, otherwise the request is Forbidden; the account is then cast to UserAccount for
            // the backend call.
            Account account = Backend.Accounts.GetAccountByFeed(streamId);
            if (!PulseContext.Current.SecurityContext.Account.FeedId.Equals(account.FeedId))
            {
                Abort.Forbidden();
                return null;
            }
            GetCustomAppsResponse response = new GetCustomAppsResponse();
            response.CustomApps = Backend.Accounts.GetUserCustomApps((UserAccount)account);
            return response;
        }

        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/customapps")]
        public UpdateCustomAppsResponse UpdateCustomApps(UpdateCustomAppsRequest request)
        {
            Guid streamId;
            resolveEntityId(RestContext.Parameters["stream-id"], out streamId);
            Account account = Backend.Accounts.GetAccountByFeed(streamId);
            // Same owner check as GetCustomApps before the submitted list is stored for this user.
            if (!PulseContext.Current.SecurityContext.Account.FeedId.Equals(account.FeedId))
            {
                Abort.Forbidden();
                return null;
            }

            Backend.Accounts.UpdateUserCustomApps((UserAccount)account, request.CustomApps);

            return new UpdateCustomAppsResponse();
        }

        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/presence")]
        public GetPresenceResponse GetPresence()
        {
            Guid streamId;
            resolveEntityId(RestContext.Parameters["stream-id"], out streamId);
            Account account = Backend.Accounts.GetAccountByFeed(streamId);

            GetPresenceResponse response = new GetPresenceResponse();
            // The response carries only whether the account behind the stream is online.
            response.IsOnline = Backend.Accounts.IsOnline(account);
            return response;
        }
        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/presence")]
        public UpdatePresenceResponse UpdatePresence()
        {
            // UpdateLastOnline takes no account, so the stream-id in the route does not choose
            // which account is marked online.
            Backend.Accounts.UpdateLastOnline();

            return new UpdatePresenceResponse();
        }

        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/presence/followed")]
        public GetFollowedPresence GetFollowedPresence()
        {
            GetFollowedPresence response = new GetFollowedPresence();
            // Online followed accounts are looked up for the signed-in caller, not for the route's
            // stream-id, and each one is mapped through getAuthor.
            response.Users = Backend.Accounts.GetOnlineFollowedAccounts(PulseContext.Current.SecurityContext.Account).Select(x => getAuthor(x)).ToArray();
            return response;
        }

        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/messages?status={status}")]
        public ListConversationsResponse ListConversations()
        {
            // status=unread asks the backend for unread conversations only, and any other value or
            // none passes false. For each conversation the caller is left out of To, and Page is
            // set only for a page conversation, with its name loaded by a separate GetPage call.
            return new ListConversationsResponse()
            {
                Conversations = Backend.Feeds.ListConversations(RestContext.Parameters["status"] == "unread").Select(x =>
                {
                    return new Conversation()
                    {
                        Page = x.PageId == null ? null : new Author(x.PageId.ToString(), "page", createUrl("/" + x.PageId.ToString()), Backend.Feeds.GetPage(x.PageId.Value).Name, createUrl("/" + x.PageId.ToString() + "/avatar")),
                        Id = x.Id.ToString(),
                        Url = createUrl("/my/messages/" + x.Id),
                        To = x.Members.Where(j => j.Id != PulseContext.Current.SecurityContext.Account.Id).Select(y => getAuthor(y)).ToArray(),
                        ReadMessages = x.ReadMessages,
                        UnreadMessages = x.UnreadMessages,
                        LastMessageText = x.LastMessageText,
                        LastMessageSequence = x.LastMessageSequence,
                        LastMessagePosted = x.LastMessagePostedUtc
                    };
                }).ToArray(),
            };
        }

        [RestOperation(Method = "GET", UriTemplate = "/messages/{conversation-id}/search?p={phrase}&before={before}&after={after}")]
        public ListMessagesResponse FindMessagesByConversation()
        {
            // find messages in the logged in user's conversation - filters by conversation id and phrase.
            long? before = null;
            // before and after are message sequence cursors; a non-numeric value makes long.Parse
            // throw.
            if (RestContext.Parameters["before"] != null)
            {
                before = long.Parse(RestContext.Parameters["before"]);
            }

            long? after = null;
            if (RestContext.Parameters["after"] != null)
            {
                after = long.Parse(RestContext.Parameters["after"]);
            }

            // The page size is fixed at 10 here, and conversation-id must be a Guid string or the
            // Guid constructor throws.
            var messages = this.Backend.Feeds.FindDirectMessages(RestContext.Parameters["phrase"], new Guid(RestContext.Parameters["conversation-id"]), before, after, 10);

            var response = new ListMessagesResponse()
            {
                Messages = messages.Select(y => new DirectMessage
                {
                    Sequence = y.Sequence,
                    ConversationId = y.ConversationId,
                    From = getAuthor(y.From),
                    Id = y.Id,
                    Text = y.Text,
                    Posted = y.PostedUtc,
                    Attachments = y.Attachments.Select(z => new DirectMessageAttachment(z.FileName, createUrl("/" + y.From.FeedId + "/files/" + z.Id))).ToArray()
                }).ToArray()
            };

            // Previous asks for messages before the first returned sequence and Next for those
            // after the last one: for results with sequences 40 to 49, Previous carries before=40
            // and Next after=49. A null phrase is sent as an empty p, and with no results neither
            // link is set.
            if (messages.Count > 0)
            {
                response.Previous = createUrl("/messages/" + RestContext.Parameters["conversation-id"] + "/search?p=" + Uri.EscapeDataString(RestContext.Parameters["phrase"] ?? "") + "&before=" + messages.First().Sequence);
                response.Next = createUrl("/messages/" + RestContext.Parameters["conversation-id"] + "/search?p=" + Uri.EscapeDataString(RestContext.Parameters["phrase"] ?? "") + "&after=" + messages.Last().Sequence);
            }

            return response;
        }

        [RestOperation(Method = "GET", UriTemplate = "/messages/search?p={phrase}&before={before}&after={after}&pageSize={pageSize}")]
        public ListMessagesResponse FindMessages()
        {
            // find messages in the logged in user's conversations - filters by phrase.
            long? before = null;
            if (RestContext.Parameters["before"] != null)
            {
                before = long.Parse(RestContext.Parameters["before"]);
            }

            long? after = null;
            if (RestContext.Parameters["after"] != null)
            {
                after = long.Parse(RestContext.Parameters["after"]);
            }

            int? pageSize = null;
            if (RestContext.Parameters["pageSize"] != null)
            {
                // pageSize must be an integer when present; when absent the backend call below
                // uses 10.
                pageSize = int.Parse(RestContext.Parameters["pageSize"]);
            }


            var messages = this.Backend.Feeds.FindDirectMessages(RestContext.Parameters["phrase"], before, after, pageSize ?? 10);
            var response = new ListMessagesResponse()
            {
                Messages = messages.Select(y => new DirectMessage
                {
                    Sequence = y.Sequence,
                    ConversationId = y.ConversationId,
                    From = getAuthor(y.From),
                    Id = y.Id,
                    Text = y.Text,
                    Posted = y.PostedUtc,
                    Attachments = y.Attachments.Select(z => new DirectMessageAttachment(z.FileName, createUrl("/" + y.From.FeedId + "/files/" + z.Id))).ToArray()
                }).ToArray()
            };

            if (messages.Count > 0)
            {
                // Same cursor links as the per-conversation search, without a conversation id in
                // the path; pageSize is not carried over, so following a link uses the default of
                // 10.
                response.Previous = createUrl("/messages/search?p=" + Uri.EscapeDataString(RestContext.Parameters["phrase"] ?? "") + "&before=" + messages.First().Sequence);
                response.Next = createUrl("/messages/search?p=" + Uri.EscapeDataString(RestContext.Parameters["phrase"] ?? "") + "&after=" + messages.Last().Sequence);
            }

            return response;
        }

        [RestOperation(Method = "GET", UriTemplate = "/{stream-id}/messages/{conversation-id}?before={before}&after={after}&pageSize={pageSize}")]
        public ListMessagesResponse ListMessages()
        {
            long? before = null;
            if (RestContext.Parameters["before"] != null)
            {
                before = long.Parse(RestContext.Parameters["before"]);
            }

            long? after = null;
            if (RestContext.Parameters["after"] != null)
            {
                after = long.Parse(RestContext.Parameters["after"]);
            }

            int? pageSize = null;
            if (RestContext.Parameters["pageSize"] != null)
            {
                pageSize = int.Parse(RestContext.Parameters["pageSize"]);
            }


            // The conversation summary and its messages are loaded in two calls, both keyed by the
            // conversation-id Guid.
            Pulse.Conversation conversation = Backend.Feeds.GetConversation(new Guid(RestContext.Parameters["conversation-id"]));
            var messages = Backend.Feeds.ListDirectMessages(new Guid(RestContext.Parameters["conversation-id"]), before, after, pageSize ?? 10);

            var response = new ListMessagesResponse()
            {
                Conversation = new Conversation()
                {
                    Id = conversation.Id.ToString(),
                    Page = conversation.PageId == null ? null : new Author(conversation.PageId.ToString(), "page", createUrl("/" + conversation.PageId.ToString()), Backend.Feeds.GetPage(conversation.PageId.Value).Name, ""),
                    Url = createUrl("/my/messages/" + conversation.Id),
                    To = conversation.Members.Where(j => j.Id != PulseContext.Current.SecurityContext.Account.Id).Select(y => getAuthor(y)).ToArray(),
                    ReadMessages = conversation.ReadMessages,
                    UnreadMessages = conversation.UnreadMessages,
                    LastMessageText = conversation.LastMessageText,
                    LastMessagePosted = conversation.LastMessagePostedUtc,
                    LastMessageSequence = conversation.LastMessageSequence
                },
                Messages = messages.Select(y => new DirectMessage
                {
                    Sequence = y.Sequence,
                    ConversationId = y.ConversationId,
                    From = getAuthor(y.From),
                    Id = y.Id,
                    Text = y.Text,
                    Posted = y.PostedUtc,
                    Attachments = y.Attachments.Select(z => new DirectMessageAttachment(z.FileName, createUrl("/" + y.From.FeedId + "/files/" + z.Id))).ToArray()
                }).ToArray()
            };

            if (messages.Count > 0)
            {
                // Links keep the stream-id from the request path and carry only the before or
                // after cursor, not pageSize.
                response.Previous = createUrl("/" + RestContext.Parameters["stream-id"] + "/messages/" + RestContext.Parameters["conversation-id"] + "?before=" + messages.First().Sequence);
                response.Next = createUrl("/" + RestContext.Parameters["stream-id"] + "/messages/" + RestContext.Parameters["conversation-id"] + "?after=" + messages.Last().Sequence);
            }

            return response;
        }

        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/messages/{conversation-id}")]
        public UpdateConversationResponse UpdateConversation(UpdateConversationRequest request)
        {
            Pulse.Conversation conversation = Backend.Feeds.GetConversation(new Guid(RestContext.Parameters["conversation-id"]));

            // Zero means not supplied: a Sequence of 0 leaves the read marker unchanged and a Hide
            // of 0 hides nothing. Each nonzero field makes its own backend call, and both can run
            // in one request.
            if (request.Sequence != default(int))
            {
                Backend.Feeds.UpdateLastReadMessage(conversation, request.Sequence);
            }
            if (request.Hide != default(int))
            {
                Backend.Feeds.HideMessages(conversation, request.Hide);
            }
            return new UpdateConversationResponse();
        }

        [RestOperation(Method = "POST", UriTemplate = "/{stream-id}/messages")]
        public CreateMessageResponse CreateMessage(CreateMessageRequest request)
        {
            // With a ConversationId the message goes into that conversation; without one, To lists
            // recipient URLs that are resolved to accounts, and a conversation for them is
            // obtained from the backend.
            List<Account> to = new List<Account>();
            Pulse.Conversation conversation = null;

            if (request.ConversationId != null)
            {
                conversation = Backend.Feeds.GetConversation(request.ConversationId.Value);
                if (conversation == null)
                {
                    throw CreateException("Invalid conversation id");
                }
                // No recipient or blank-text checks run on this path; attachment URLs become file
                // ids and Via defaults to "Pulse".
                Backend.Feeds.CreateDirectMessage(conversation.Id, request.Text, (request.Attachments ?? new string[0]).Select(x => getFileIdFromUrl(x)), request.Via ?? "Pulse");
            }
            else
            {
                if (request.To == null || request.To.Length == 0)
                {
                    throw CreateException(PublicResourceStrings.GetString("NoRecipientErrorMessage"));
                }
                // Each URL must resolve with Get access to a stream that is an Account other than
                // the caller; the first URL that fails ends the whole request.
                foreach (string url in request.To)
                {
                    Account recipient = Backend.Feeds.GetStreamByFeed(getEntityByUrl(url, AccessLevel.Get)) as Account;
                    if (recipient == null)
                    {
                        throw CreateException("Unknown user: " + url);
                    }
                    if (recipient.Id == PulseContext.Current.SecurityContext.Account.Id)
                    {
                        throw CreateException(PublicResourceStrings.GetString("CannotSendMessagesToSelf"));
                    }
                    to.Add(recipient);
                }

                // The limit counts the collected recipients, duplicates included, so 11 URLs fail
                // even when some repeat.
                if (to.Count > 10)
                {
                    throw CreateException(PublicResourceStrings.GetString("DirectMessageParticipantLimitWarning"));
                }
                // A null Text skips the blank check, while a non-null Text that is empty or only
                // whitespace is rejected.
                if (request.Text == null)
                {
                    conversation = Backend.Feeds.GetConversation(to, true);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(request.Text))
                    {
                        throw CreateException(PublicResourceStrings.GetString("TheMessageCannotBeBlank"));
                    }
                }
                // Null attachments become an empty array so that the Select below has something to
                // enumerate.
                if (request.Attachments == null)
                {
                    request.Attachments = new string[0];
                }
                conversation = Backend.Feeds.GetConversation(to, true);
                Backend.Feeds.CreateDirectMessage(conversation.Id, request.Text, request.Attachments.Select(x => getFileIdFromUrl(x)), request.Via ?? "Pulse");
            }

            // Success answers 201 Created with a Location header pointing at the conversation's
            // /messages/{id} address.
            Response.StatusCode = HttpStatusCode.Created;
            Response.Headers["Location"] = createUrl("/messages/" + conversation.Id);

            return new CreateMessageResponse()
            {
                ConversationId = conversation.Id
            };
        }
    }
}
