/*
 * REST operations on stream resources: avatar upload, CRM field lookup, suggested feeds, handle
 * lookup, privacy updates, privacy checks, access requests, and searches over users, groups and
 * principals. Most stream-scoped operations first turn the {stream-id} route value into a Guid
 * with resolveEntityId and fall through to Abort.NotFound when it does not resolve. Entities are
 * then loaded through getEntity at an access level that fits the operation: Write to change
 * privacy, List to inspect it, ReadExempted to look up or request access. The search operations
 * turn optional query flags into tri-state values for Backend.Accounts and map each result to a
 * UserInfo or GroupInfo whose avatar and stream URLs come from createUrl. The private helpers
 * flatten rich-text HTML and parse file and activity URLs relative to RestContext.BaseUrl.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Xml.Serialization;

using Pulse.Data;

namespace Pulse.Services {
    //Stream service

    public partial class StreamService : RestService {

        [RestOperation(Method = RestOperationContext.Post, UriTemplate = "/{stream-id}/avatar")]
        public SetAvatarResponse SetAvatar(Stream data) {
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId)) {
                // The resolved id may be an account id or a feed id, so the ownership check below
                // compares it against both the caller's Id and FeedId.
                IHasFeed streamEntity = Backend.Feeds.GetStreamByFeed(streamId);
                if (streamEntity is Account) {
                    // Only a user account's own holder may replace its avatar. Other Account
                    // subtypes, pages and lists pass through without an ownership check here.
                    if (streamEntity is UserAccount && !(streamId.Equals(PulseContext.Current.SecurityContext.Account.Id) || streamId.Equals(PulseContext.Current.SecurityContext.Account.FeedId))) {
                        Abort.Forbidden();
                        return null;
                    }
                    setAvatar(data, ((Account)streamEntity).Id, Backend.Feeds.SetAccountAvatar);
                    return new SetAvatarResponse();
                }
                else if (streamEntity is Page) {
                    setAvatar(data, ((Page)streamEntity).Id, Backend.Feeds.SetPageAvatar);
                    return new SetAvatarResponse();
                }
                else if (streamEntity is ListDetail) {
                    setAvatar(data, ((ListDetail)streamEntity).Id, Backend.Feeds.SetListAvatar);
                    return new SetAvatarResponse();
                }
            }

            // Reached when the id does not resolve, and also when the stream resolves to a type
            // other than Account, Page or ListDetail.
            Abort.NotFound();  //Does not exist
            return null;
        }

        /// <summary>
        /// Decodes the uploaded stream into a Bitmap and hands it to the backend setter chosen by
        /// the caller. The Bitmap is disposed as soon as the setter returns, so the setter must not
        /// keep a reference to it.
        /// </summary>
        void setAvatar(Stream data, Guid entityId, Action<System.Drawing.Bitmap, Guid> set) {
            try {
                using (var image = new System.Drawing.Bitmap(data)) {
                    set(image, entityId);
                }
            }
            catch (NotSupportedException) {
                // The three decoding exceptions are all mapped to the same 415 Unsupported Media
                // Type error, so the client cannot tell which one occurred.
                throw CreateException("Unable to read image data", System.Net.HttpStatusCode.UnsupportedMediaType);
            }
            catch (System.IO.FileFormatException) {
                throw CreateException("Unable to read image data", System.Net.HttpStatusCode.UnsupportedMediaType);
            }
            catch (ArgumentException) {
                throw CreateException("Unable to read image data", System.Net.HttpStatusCode.UnsupportedMediaType);
            }
        }

        [RestOperation(Method = RestOperationContext.Get, UriTemplate = "/feedsource/crmfields?username={username}" +
                                                                        "&password={password}" +
                                                                        "&domain={domain}" +
                                                                        "&organizationname={organizationname}" +
                                                                        "&viewname={viewname}" +
                                                                        "&serverurl={serverurl}" +
                                                                        "&version={version}")]
        public GetCrmFieldsResponse GetCrmFields() {
            // Connection details come straight from the query string and are passed to the backend
            // unchanged. Note that the backend takes version as the third argument, not in query
            // order.
            string[] fields = null;
            try {
                fields = Backend.Feeds.GetCrmFields(RestContext.Parameters["username"],
                                                         RestContext.Parameters["password"],
                                                         RestContext.Parameters["version"],
                                                         RestContext.Parameters["domain"],
                                                         RestContext.Parameters["organizationname"],
                                                         RestContext.Parameters["viewname"],
                                                         RestContext.Parameters["serverurl"]);
            }
            catch { }

            List<CrmField> retVal = new List<CrmField>();
            if (null != fields) {
                foreach (var s in fields) {
                    // Each returned field name is wrapped one-to-one in a CrmField, keeping the
                    // backend's order.
                    var field = new CrmField(s);
                    retVal.Add(field);
                }
            }

            return new GetCrmFieldsResponse() {
                fields = retVal.ToArray()
            };
        }

        [RestOperation(Method = RestOperationContext.Get, UriTemplate = "/feeds/suggestedfeeds")]
        public GetSuggestedFeedsResponse ConfigureSuggestedFeeds() {
            // Listing suggested feeds requires an administrator; the check runs before any backend
            // call.
            if (!PulseContext.Current.SecurityContext.IsAdministrator) {
                Abort.Forbidden();
            }

            var response = new GetSuggestedFeedsResponse();
            var suggestedFeedDescription = new List<SuggestedFeedDescription>();
            // A null argument is passed unfiltered to the backend. Each feed's Id and GroupId are
            // converted to strings for the response.
            var suggestedFeeds = Backend.Feeds.ListSuggestedFeeds(null);
            foreach (var suggestedFeed in suggestedFeeds) {
                suggestedFeedDescription.Add(new SuggestedFeedDescription(suggestedFeed.Id.ToString(), suggestedFeed.Name, suggestedFeed.GroupId.ToString(), suggestedFeed.Forced));
            }

            response.SuggestedFeeds = suggestedFeedDescription.ToArray();
          return response;
        }

        [RestOperation(Method = RestOperationContext.Post, UriTemplate = "/feeds/suggestedfeeds")]

        public MarkSuggestedFeedsAsReadResponse MarkSuggestedFeedsAsRead(MarkSuggestedFeedAsReadRequest request) {
            var response = new MarkSuggestedFeedsAsReadResponse();
            // The id arrives as a string; new Guid throws FormatException if it is malformed. The
            // read mark is recorded against the calling account, not an account named in the
            // request.
            Backend.Feeds.MarkSuggestedFeedAsRead(new Guid(request.SuggestedFeedId), PulseContext.Current.SecurityContext.Account.Id);
            return response;
        }

        [RestOperation(Method = RestOperationContext.Get, UriTemplate = "/{stream-id}/handle")]
        public GetHandleResponse GetHandle() {
            GetHandleResponse response = new GetHandleResponse();
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId)) {

                // The stream must resolve to a UserAccount; pages, lists and other account kinds
                // are rejected as not found.
                var userAccount = Backend.Feeds.GetStreamByFeed(streamId) as UserAccount;
                if (userAccount == null) {
                    Abort.NotFound();
                }
                var externalLinks = Backend.Accounts.ListExternalSystemLinksForAccount(userAccount.Id);
                // The handle is the key of the first external link whose system name equals this
                // exact literal. Handle stays unset when no such link exists, and the response is
                // still returned.
                var externalSystemLink = externalLinks.Where(x => x.ExternalSystem == "AccountProvider/Name").FirstOrDefault();
                if (externalSystemLink != null) {
                    response.Handle = externalSystemLink.Key;
                }
                return response;
            }

            Abort.NotFound();  //Does not exist
            return null;
        }

        [RestOperation(Method = RestOperationContext.Post, UriTemplate = "/{stream-id}/privacy")]
        public UpdatePrivacyResponse UpdateStreamPrivacy(UpdatePrivacyRequest request) {
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId)) {
                // Write access is demanded up front, so a caller who may only read the stream
                // cannot change its privacy.
                IFeed entity = getEntity(streamId, AccessLevel.Write);

                Access requestAccess = getAccess(request.Security);
                // When getAccess yields no Access for the supplied security description, nothing
                // is updated but a success response is still returned.
                if (requestAccess != null) {
                    Backend.Feeds.UpdateAccess(entity, requestAccess);
                }

                return new UpdatePrivacyResponse();
            }

            Abort.NotFound();  //Does not exist
            return null;
        }

        private Guid getFileIdFromUrl(string url) {
            // The URL is matched relative to RestContext.BaseUrl. For example, base plus
            // "/abc/files/<guid>" yields that Guid, and Guid.Parse throws if the file-id segment
            // is not a valid Guid.
            UriTemplate template = new UriTemplate("/{stream-id}/files/{file-id}");
            var fileMatch = template.Match(RestContext.BaseUrl, new Uri(url));
            return Guid.Parse(fileMatch.BoundVariables["file-id"]);
        }

        [RestOperation(Method = RestOperationContext.Post, UriTemplate = "/{stream-id}/privacy/check")]
        public PrivacyCheckResponse StreamPrivacyCheck(PrivacyCheckRequest request) {
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId)) {
                PrivacyCheckResponse retVal = new PrivacyCheckResponse();
                // A first lookup at ReadExempted level finds the entity type. Tag streams get an
                // empty response, with neither Users nor Groups set.
                IFeed exempted = getEntity(streamId, AccessLevel.ReadExempted);
                if (exempted.EntityTypeId == DatabaseConstants.EntityTypes.Tag) {
                    return retVal;
                }


                IFeed entity = getEntity(streamId, AccessLevel.List);
                // The stream's primary feed filter and its current access settings together decide
                // which of the requested principals would be denied.
                IFeedFilter filter = Backend.Feeds.GetPrimaryFeedFilter(entity);

                UriTemplate template = new UriTemplate("/{stream-id}");
                // Each user URL is matched against the base URL, its stream-id is resolved at
                // ReadExempted level, and the result is cast to UserAccount, which throws
                // InvalidCastException if the stream is not a user. Select is deferred, so this
                // mapping runs again each time users is enumerated.
                var users = request.Users == null ? null : request.Users.Select(x => (UserAccount)Backend.Feeds.GetStreamByFeed(getEntity(template.Match(RestOperationContext.Current.BaseUrl, new Uri(x)).BoundVariables["stream-id"], AccessLevel.ReadExempted)));
                // Group URLs carry the group id directly as stream-id; GetGroup's result may be
                // null, which the code below filters out.
                var groups = request.Groups == null ? null : request.Groups.Select(x => Backend.Accounts.GetGroup(new Guid(template.Match(RestOperationContext.Current.BaseUrl, new Uri(x)).BoundVariables["stream-id"])));

                var deniedPrincipals = Backend.Feeds.FindDeniedPrincipals(filter, users, groups, Backend.Feeds.GetFeedAccess(entity));

                if (users != null) {
                    // Each user is reported by the URL of its feed. It is allowed when no denied
                    // principal shares its Id, so the output keeps the input order and length.
                    retVal.Users = users.Select(x => new PrivacyStatus(createUrl("/" + Backend.Feeds.GetFeedByStream(x, AccessLevel.ReadExempted).FeedId), !deniedPrincipals.Any(y => y.Id == x.Id))).ToArray();
                }
                // Groups is filled only when at least one requested group resolved to a non-null
                // group. Otherwise it is left unset, even when URLs were supplied.
                if (groups != null && groups.FirstOrDefault(x => x != null) != null) {
                    retVal.Groups = groups.Where(x => x != null).Select(x => new PrivacyStatus(createUrl("/" + x.Id), !deniedPrincipals.Any(y => y.Id == x.Id))).ToArray();
                }

                return retVal;
            }

            Abort.NotFound();  //Does not exist
            return null;
        }

        [RestOperation(Method = RestOperationContext.Post, UriTemplate = "/{stream-id}/privacy/access")]
        public RequestStreamAccessResponse RequestStreamAccess() {
            Guid streamId;
            if (resolveEntityId(RestContext.Parameters["stream-id"], out streamId)) {
                // ReadExempted lets a caller who cannot yet read the stream still load it in order
                // to ask for access.
                IFeed entity = getEntity(streamId, AccessLevel.ReadExempted);
                Backend.Feeds.RequestAccess(entity);
                return new RequestStreamAccessResponse();
            }

            Abort.NotFound();  //Does not exist
            return null;
        }

        [RestOperation(Method = RestOperationContext.Get, UriTemplate = "/search/all?p={phrase}&pagesize={pagesize}")]
        public AllSearchResponse AllSearch() {
            // Runs four searches in turn against the same request parameters, so p and pagesize
            // apply to each, and keeps only their result arrays.
            return new AllSearchResponse() {
                Users = UserSearch().Users,
                Pages = PagesSearch().Pages,
                Lists = ListsSearch().Lists,
                Systems = SystemsSearch().Systems
            };
        }


        [RestOperation(Method = RestOperationContext.Get, UriTemplate = "/search/users?p={phrase}" +
                                                                            "&c={includeCustomers}" +
                                                                            "&d={includeDisabledUser}" +
                                                                            "&pagesize={pagesize}" +
                                                                            "&searchType={searchType}")]
        public UserSearchResponse UserSearch()
        {
            // Each flag is tri-state: absent gives null, leaving the backend default; "1" gives
            // true; any other value, including "true", gives false.
            bool? includeCustomers = null;
            if (RestContext.Parameters["includeCustomers"] != null) {
                if (RestContext.Parameters["includeCustomers"] == "1") {
                    includeCustomers = true;
                }
                else {
                    includeCustomers = false;
                }
            }
            bool? includeDisabledUser = null;
            if (RestContext.Parameters["includeDisabledUser"] != null) {
                if (RestContext.Parameters["includeDisabledUser"] == "1") {
                    includeDisabledUser = true;
                }
                else {
                    includeDisabledUser = false;
                }
            }

            int? pagesize = null;
            if (RestContext.Parameters["pagesize"] != null) {
                int res = 0;
                // A non-numeric pagesize is silently ignored and behaves as if it were absent.
                if (int.TryParse(RestContext.Parameters["pagesize"], out res)) {
                    pagesize = res;
                }
            }
            List<UserInfo> accounts = new List<UserInfo>();
            int totalCount = 0;
            // Any searchType other than "expert", including none at all, uses the general user
            // search below.
            if (RestContext.Parameters["searchType"] == "expert")
            {
                var users = Backend.Reports.GetExpertsByTag(RestContext.Parameters["phrase"]).Select(x => x.User);
                // Expert results are capped at pagesize, or 10 when none was given. The flags
                // parsed above are not applied in this branch.
                foreach (var account in users.Take(pagesize ?? 10)) {
                    // Unlike the default branch, this UserInfo is built without a user name.
                    UserInfo userInfo = new UserInfo(account.FeedId.ToString(), account.FirstName.SafeTrim(), account.LastName.SafeTrim(), account.Title, account.Location, account.Department, createUrl("/" + account.FeedId + "/avatar"), account.EmailAddress, account.Phone, account.Cell, createUrl("/" + account.FeedId), !account.Disabled);
                    if (null != account.Settings) {
                        userInfo.Settings = new UserSettings(account.Settings.AllowImpersonation, account.Settings.DefaultLanguage);
                    }
                    accounts.Add(userInfo);
                }
            }
            else // default behavior
            {
                // An offset of 0 is sent only together with a page size. For example, pagesize=25
                // gives (25, 0), while no pagesize gives (null, null). totalCount is filled by the
                // backend but not returned.
                foreach (var account in Backend.Accounts.FindUsers(RestContext.Parameters["phrase"], out totalCount, null, includeCustomers, includeDisabledUser, pagesize, pagesize == null ? null : (int?)0))
                {
                    // Names are trimmed with SafeTrim, and the login name is fetched separately
                    // for each account, which adds one backend call per result.
                    UserInfo userInfo = new UserInfo(account.FeedId.ToString(), account.FirstName.SafeTrim(), account.LastName.SafeTrim(), account.Title, account.Location, account.Department, createUrl("/" + account.FeedId + "/avatar"), account.EmailAddress, account.Phone, account.Cell, createUrl("/" + account.FeedId), Backend.Accounts.GetUserNameByAccount(account), !account.Disabled);
                    if (null != account.Settings)
                    {
                        userInfo.Settings = new UserSettings(account.Settings.AllowImpersonation, account.Settings.DefaultLanguage);
                    }
                    accounts.Add(userInfo);
                }
            }
            return new UserSearchResponse()
            {
                Users = accounts.ToArray()
            };
        }

        [RestOperation(Method = RestOperationContext.Get, UriTemplate = "/search/groups?p={phrase}" +
                                                                            "&c={includeCustomers}" +
                                                                            "&a={includeAllUsers}" +
                                                                            "&n={includeAnonymous}" +
                                                                            "&internalOnly={internalOnly}")]
        public GroupSearchResponse GroupSearch() {
            bool? includeCustomers = null;
            bool? includeAllUsers = null;
            bool? includeAnonymous = null;
            if (RestContext.Parameters["includeCustomers"] != null) {
                if (RestContext.Parameters["includeCustomers"] == "1") {
                    includeCustomers = true;
                }
                else {
                    includeCustomers = false;
                }
            }
            if (RestContext.Parameters["includeAllUsers"] != null) {
                if (RestContext.Parameters["includeAllUsers"] == "1") {
                    includeAllUsers = true;
                }
                else {
                    includeAllUsers = false;
                }
            }
            if (RestContext.Parameters["includeAnonymous"] != null) {
                if (RestContext.Parameters["includeAnonymous"] == "1") {
                    includeAnonymous = true;
                }
                else {
                    includeAnonymous = false;
                }
            }
            // Unlike the other flags, internalOnly is a plain bool that defaults to false.
            bool internalOnly = false;
            if (RestContext.Parameters["internalOnly"] != null) {
                if (RestContext.Parameters["internalOnly"] == "1") {
                    internalOnly = true;
                }
                else {
                    internalOnly = false;
                }
            }

            List<GroupInfo> groups = new List<GroupInfo>();
            // A missing phrase is sent as an empty string, not null, unlike UserSearch and
            // PrincipalSearch.
            string searchPhrase = "";
            if (RestContext.Parameters["phrase"] != null) {
                searchPhrase = RestContext.Parameters["phrase"];
            }
            foreach (var group in Backend.Accounts.FindGroups(searchPhrase, includeCustomers, includeAllUsers, includeAnonymous))
            {
                var synced = Backend.Accounts.IsGroupSynchronized(group);
                // With internalOnly set, groups reported as synchronized are dropped. Otherwise
                // every group is kept, and its synchronized state is included in the result.
                if (!internalOnly || !synced)
                {
                    groups.Add(new GroupInfo(group.Id.ToString(), group.Name, group.Description, group.SystemGroup, createUrl("/" + group.Id + "/avatar"), createUrl("/" + group.Id), synced));
                }
            }

            return new GroupSearchResponse() {
                Groups = groups.ToArray()
            };
        }

        [RestOperation(Method = RestOperationContext.Get, UriTemplate = "/search/principals?p={phrase}" +
                                                                            "&c={includeCustomers}" +
                                                                            "&n={includeAnonymous}")]
        public PrincipalSearchResponse PrincipalSearch() {
            // The caller must be allowed to view public content before any principal is listed.
            if (!PulseContext.Current.SecurityContext.CanViewPublicContent) {
                Abort.Forbidden();
                return null;
            }

            bool? includeCustomers = null;
            if (RestContext.Parameters["includeCustomers"] != null) {
                if (RestContext.Parameters["includeCustomers"] == "1") {
                    includeCustomers = true;
                }
                else {
                    includeCustomers = false;
                }
            }
            bool? includeAnonymous = null;
            if (RestContext.Parameters["includeAnonymous"] != null) {
                if (RestContext.Parameters["includeAnonymous"] == "1") {
                    includeAnonymous = true;
                }
                else {
                    includeAnonymous = false;
                }
            }

            List<UserInfo> accounts = new List<UserInfo>();
            int totalCount = 0;
            // Disabled-user filtering, page size and offset are all left null, so the backend
            // defaults decide them. Names are not trimmed here, unlike UserSearch.
            foreach (var account in Backend.Accounts.FindUsers(RestContext.Parameters["phrase"], out totalCount, null, includeCustomers, null, null, null))
            {
                accounts.Add(new UserInfo(account.FeedId.ToString(), account.FirstName, account.LastName, account.Title, account.Location, account.Department, createUrl("/" + account.FeedId + "/avatar"), account.EmailAddress, account.Phone, account.Cell, createUrl("/" + account.FeedId), !account.Disabled));
            }

            var groups = new List<GroupInfo>();
            // includeAllUsers is left null, so only the customer and anonymous flags shape the
            // group search.
            foreach (var group in Backend.Accounts.FindGroups(RestContext.Parameters["phrase"], includeCustomers, null, includeAnonymous))
            {
                groups.Add(new GroupInfo(group.Id.ToString(), group.Name, group.Description, group.SystemGroup, createUrl("/" + group.Id + "/avatar"), createUrl("/" + group.Id), Backend.Accounts.IsGroupSynchronized(group)));
            }

            return new PrincipalSearchResponse() {
                Users = accounts.ToArray(),
                Groups = groups.ToArray()
            };
        }

        /// <summary>
        /// Flattens an HTML fragment to plain text. Raw CR and LF become spaces first, so line
        /// breaks in the output come only from div, p and br elements.
        /// </summary>
        string rewriteRichText(string text) {
            if (text == null) {
                return null;
            }
            text = text.Replace("\r", " ");
            text = text.Replace("\n", " ");

            var htmlDocument = new HtmlAgilityPack.HtmlDocument();
            // Wrapping the fragment in an html element gives the parser one root whose children
            // are then walked.
            htmlDocument.LoadHtml("<html>" + text + "</html>");

            StringBuilder textBuilder = new StringBuilder();
            // The lambda is declared as null first so that it can call itself recursively.
            Action<HtmlAgilityPack.HtmlNode> process = null;
            process = (node) => {
                foreach (HtmlAgilityPack.HtmlNode childNode in node.ChildNodes) {
                    // Elements marked __pulse="true" are not descended into. A marked anchor
                    // becomes "[href] " and other marked elements vanish with all their content.
                    if (childNode.Attributes["__pulse"] != null && childNode.Attributes["__pulse"].Value == "true") {
                        if (string.Compare(childNode.Name, "a", true) == 0) {
                            textBuilder.Append(String.Format("[{0}] ", childNode.Attributes["href"].Value));
                        }
                    }
                    else {
                        if (string.Compare(childNode.Name, "div", true) == 0 || string.Compare(childNode.Name, "p", true) == 0 || string.Compare(childNode.Name, "br", true) == 0) {
                            // The newline is written before the element's content. For example,
                            // "Hi<br>there" becomes "Hi\nthere" and "a<p>b</p>" becomes "a\nb".
                            textBuilder.Append("\n");
                        }
                        if (childNode.NodeType == HtmlAgilityPack.HtmlNodeType.Text) {
                            // Entities in text nodes are decoded, so "&amp;" is emitted as "&".
                            textBuilder.Append(HtmlAgilityPack.HtmlEntity.DeEntitize(childNode.InnerText));
                        }
                        process(childNode);
                    }
                }
            };
            process(htmlDocument.DocumentNode);

            return textBuilder.ToString();
        }

        private Pulse.Activity getActivityByUrl(string url) {
            UriTemplate template = new UriTemplate("/{stream-id}/activities/{activity-id}");
            // The activity id is taken from a URL of the form
            // base/{stream-id}/activities/{activity-id}. The stream-id segment is matched but not
            // checked against the activity.
            UriTemplateMatch match = template.Match(RestContext.BaseUrl, new Uri(url));
            if (match != null) {
                return Backend.Activities.GetActivityFull(new Guid(match.BoundVariables["activity-id"]));
            }
            // A URL that does not fit the template relative to the base URL raises
            // InvalidOperationException with the URL in the message.
            throw new InvalidOperationException("Invalid url: " + url);
        }
    }
}
