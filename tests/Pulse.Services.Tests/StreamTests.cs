/*
 * Drives the streams API of one shared site as three signed-in users: the administrator, a user
 * and another user, with all cookies taken from the StreamsSite fixture. StreamsSiteTests holds
 * the helpers the tests use. post and get send and read JSON, created checks for a 201 and turns
 * its Location into a path under the site, id reads a user's stream id, and customer makes a user
 * who is only in Customers. xUnit shares the fixture across all tests of the class in any order,
 * so each test makes its own streams, counts mails before acting, and restores any account state
 * it changes.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Pulse.Data;
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// A mailing site with two registered users besides the administrator.
    /// </summary>
    public class StreamsSite : MailingSite
    {
        /// <summary>
        /// Cookie of the third user; the administrator's and the first user's come from the base
        /// fixture.
        /// </summary>
        public readonly string OtherCookie;

        public StreamsSite()
        {
            // Register returns the sign-in reply, and its forms cookie is kept.
            OtherCookie = Register("other@example.com", "other-password").Cookie;
        }
    }

    /// <summary>
    /// Tests on a streams site as its administrator and two users.
    /// </summary>
    public abstract class StreamsSiteTests : IClassFixture<StreamsSite>
    {
        /// <summary>
        /// The site's address, matching the host, port and virtual path Site uses; cutting it off a
        /// Location gives a path Send accepts.
        /// </summary>
        public const string Base = "http://127.0.0.1:8080/services/public/";
        protected readonly StreamsSite _streams;
        protected readonly Site _site;
        protected readonly string _admin, _user, _other;

        protected StreamsSiteTests(StreamsSite streams)
        {
            _streams = streams;
            _site = streams.Site;
            _admin = streams.Cookie;
            _user = streams.UserCookie;
            _other = streams.OtherCookie;
        }

        protected Reply post(string path, string json, string cookie)
        {
            return _site.PostJson(path, json, cookie);
        }

        protected JObject get(string path, string cookie)
        {
            // Asks for JSON and parses the body, so a reply that isn't JSON makes JObject.Parse
            // throw.
            return JObject.Parse(_site.Send("GET", path, accept: "application/json", cookie: cookie).Body);
        }

        /// <summary>
        /// The path, under the site, of what a create answered with.
        /// </summary>
        protected static string created(Reply reply)
        {
            Assert.Equal(201, reply.Status);
            return reply.Header("Location").Substring(Base.Length);
        }

        /// <summary>
        /// The id of the stream of the user signed in with the cookie.
        /// </summary>
        protected string id(string cookie)
        {
            return (string)get("streams/my", cookie)["id"];
        }

        /// <summary>
        /// Registers a user who is only a customer, and so may not see public content; answers
        /// its cookie.
        /// </summary>
        protected string customer(string address, string password)
        {
            // account is the id wrapped in JSON quotes, so it compares with the quoted ids below
            // and can go straight into a JSON array.
            string cookie = _streams.Register(address, password).Cookie, account = "\"" + id(cookie) + "\"";
            // All current Employees members except the new user, each already quoted.
            var employees = get("access/groups/" + DatabaseConstants.GroupIds.Employees + "/members", _admin)["users"].Select(x => "\"" + x["id"] + "\"").Where(x => x != account);
            // Posting the group with that list takes the new user out of Employees; the Customers
            // group is then posted with the new user.
            post("access/groups/" + DatabaseConstants.GroupIds.Employees, "{\"name\":\"Employees\",\"users\":[" + string.Join(",", employees) + "]}", _admin);
            post("access/groups/" + DatabaseConstants.GroupIds.Customers, "{\"name\":\"Customers\",\"users\":[" + account + "]}", _admin);
            return cookie;
        }
    }

    public class StreamTests : StreamsSiteTests
    {
        public StreamTests(StreamsSite streams) : base(streams)
        {
        }

        int status(string method, string path, string cookie)
        {
            // Only the status code is needed, so no body or Accept header is sent.
            return _site.Send(method, path, cookie: cookie).Status;
        }

        [Fact]
        public void TheRootListsFeaturesAndAStreamDescribesItsOwner()
        {
            var root = get("streams/", _user);
            var me = get("streams/my", _user);

            Assert.Equal("1.0", (string)root["version"]);
            // The myProfile feature points at the caller's own stream URL.
            Assert.Contains(root["features"], x => (string)x["name"] == "myProfile" && (string)x["url"] == Base + "streams/" + me["id"]);
            Assert.Equal("user Fay Fox user@example.com", string.Join(" ", me["type"], me["name"], me["emailAddress"]));
            Assert.True((bool)me["feeds"][0]["actions"]["edit"]["allowed"]);
            // A random Guid names no stream (404), and streams/my without a cookie gives 401.
            Assert.Equal(404, status("GET", "streams/" + Guid.NewGuid(), _user));
            Assert.Equal(401, status("GET", "streams/my", null));
        }

        [Fact]
        public void PagesTagsAndSystemsAreCreatedAndUpdatedByTheirOwners()
        {
            string page = created(post("streams/pages", "{\"name\":\"Sales\",\"description\":\"The sales team\"}", _user));
            // Updates go to streams/pages/ plus the last path segment of the created location.
            var renamed = post("streams/pages/" + page.Split('/').Last(), "{\"name\":\"Sales EMEA\",\"description\":\"EMEA\"}", _user);
            // The tag gives the Employees group the Reader role; the next call sets its parent and
            // child tags by name.
            string tag = created(post("streams/tags", "{\"name\":\"crm\",\"security\":{\"groupAccess\":[{\"id\":\"" + DatabaseConstants.GroupIds.Employees + "\",\"role\":\"Reader\"}]}}", _user));
            var nested = post("streams/tags/" + tag.Split('/').Last(), "{\"name\":\"crm\",\"description\":\"CRM\",\"parentTag\":\"software\",\"childTags\":[\"dynamics\"]}", _user);
            string system = created(post("streams/systems", "{\"name\":\"Build server\",\"description\":\"CI\"}", _admin));
            var updated = post(system, "{\"name\":\"Build farm\",\"description\":\"CI, all of it\"}", _admin);
            // The system was made by the administrator, and the user's update is refused.
            var refused = post(system, "{\"name\":\"Mine now\"}", _user);

            Assert.Equal(200, renamed.Status);
            // Read as the other user, who was given no access explicitly; the page's first feed is
            // public and allows posting.
            Assert.Equal("page Sales EMEA EMEA True True", string.Join(" ", new[] { "type", "name", "description" }.Select(x => get(page, _other)[x])) + " " + get(page, _other)["feeds"][0]["isPublic"] +
                " " + get(page, _other)["feeds"][0]["actions"]["post"]["allowed"]);
            Assert.Equal(200, nested.Status);
            Assert.Equal("tag CRM", string.Join(" ", get(tag, _other)["type"], get(tag, _other)["description"]));
            Assert.Equal(200, updated.Status);
            Assert.Equal(403, refused.Status);
            Assert.Equal("system Build farm CI, all of it", string.Join(" ", get(system, _user)["type"], get(system, _user)["name"], get(system, _user)["description"]));
            Assert.Equal(401, post("streams/pages", "{\"name\":\"Acme\",\"url\":\"https://crm.example/acme\"}", _user).Status);
        }

        [Fact]
        public void OnlyTheOwnerOrAnAdministratorChangesOrDeletesAStream()
        {
            // Only the user gets the Author role, so the other user is refused while the
            // administrator can still read the page.
            string page = created(post("streams/pages", "{\"name\":\"Projects\",\"security\":{\"accountAccess\":[{\"id\":\"" + id(_user) + "\",\"role\":\"Author\"}]}}", _user));

            Assert.Equal(403, status("GET", page, _other));
            Assert.Equal(403, post("streams/pages/" + page.Split('/').Last(), "{\"name\":\"Mine now\"}", _other).Status);
            Assert.Equal(403, status("DELETE", page, _other));
            Assert.Equal(200, status("GET", page, _admin));
            Assert.Equal(200, status("DELETE", page, _user));
            Assert.Equal(404, status("GET", page, _user));
        }

        [Fact]
        public void CustomEntitiesAreOfAConfiguredType()
        {
            Assert.Equal(201, post("configuration/entity-types", "{\"name\":\"Opportunity\",\"pluralName\":\"Opportunities\",\"code\":\"opportunity\"}", _admin).Status);
            var entity = post("streams/entities", "{\"name\":\"Big deal\",\"type\":\"opportunity\",\"url\":\"https://crm.example/1\",\"externalKey\":\"opp-1\"}", _user);
            string path = entity.Header("Location").Substring(Base.Length);
            // A child entity is created under the parent's path with the same type code.
            string child = post(path + "/entities", "{\"name\":\"Line item\",\"type\":\"opportunity\",\"externalKey\":\"li-1\"}", _user).Header("Location").Substring(Base.Length);

            Assert.Equal("opportunity Big deal https://crm.example/1 opp-1", string.Join(" ", new[] { "type", "name", "externalUrl", "externalKey" }.Select(x => get(path, _other)[x])));
            Assert.Equal("Line item li-1 opportunity", string.Join(" ", new[] { "name", "externalKey", "type" }.Select(x => get(child, _user)[x])));
            Assert.Equal("{\"error\":{\"message\":\"Unknown entity type code\"}}", post("streams/entities", "{\"name\":\"x\",\"type\":\"nosuch\"}", _user).Body);
            // other is a top-level entity; otherAsChild addresses it as if it were a child of
            // path.
            string other = post("streams/entities", "{\"name\":\"Other deal\",\"type\":\"opportunity\"}", _user).Header("Location").Substring(Base.Length), otherAsChild = path + "/entities/" + other.Split('/').Last();
            // Reaching an entity through a parent it doesn't belong to gives 404 for both GET and
            // DELETE, and the entity itself remains, as the GET after shows.
            Assert.Equal(404, status("GET", otherAsChild, _user));
            Assert.Equal(404, status("DELETE", otherAsChild, _user));
            Assert.Equal(200, status("GET", other, _user));
            Assert.Equal(200, status("DELETE", child, _user));
            Assert.Equal(404, status("GET", child, _user));
        }

        [Fact]
        public void AnAdministratorGivesASystemASelfSignedCertificate()
        {
            string system = created(post("streams/systems", "{\"name\":\"Mail gateway\"}", _admin));

            Assert.Equal(200, post(system + "/certificate", "{\"selfSigned\":true}", _admin).Status);
            // The certificate comes back as PKCS#12 bytes protected with the password from the
            // query string, so it is read from Data, not Body.
            var certificate = new X509Certificate2(_site.Send("GET", system + "/certificate?password=s3cret", cookie: _admin).Data, "s3cret");
            Assert.Equal("CN=Mail gateway", certificate.Subject);
            Assert.True(certificate.HasPrivateKey);
            // No password gives 400, asking for a certificate that isn't self-signed gives 403,
            // and a non-administrator gets 401.
            Assert.Equal(400, _site.Send("GET", system + "/certificate", cookie: _admin).Status);
            Assert.Equal(403, post(system + "/certificate", "{\"selfSigned\":false}", _admin).Status);
            Assert.Equal(401, post(system + "/certificate", "{\"selfSigned\":true}", _user).Status);
        }

        [Fact]
        public void PrivacyIsReplacedCheckedAndRequested()
        {
            string user = id(_user), other = id(_other);
            string page = created(post("streams/pages", "{\"name\":\"Secret\",\"security\":{\"accountAccess\":[{\"id\":\"" + user + "\",\"role\":\"Author\"}]}}", _user));
            // Asks whether the other user and the Employees group may read the page, both named by
            // their stream URLs.
            string check = "{\"users\":[\"" + Base + "streams/" + other + "\"],\"groups\":[\"" + Base + "streams/" + DatabaseConstants.GroupIds.Employees + "\"]}";

            var before = JObject.Parse(post(page + "/privacy/check", check, _user).Body);
            // Counts mails first, because the mail sink is shared with other tests; only mails
            // after this count are checked.
            int mails = _streams.Mail.Messages.Length;
            // The other user asks for access, which sends exactly one mail naming the page.
            Assert.Equal(200, post(page + "/privacy/access", "{}", _other).Status);
            Assert.Contains("asks for access to Secret", _streams.Mail.Messages.Skip(mails).Single());
            // The other user may not replace the page's access list.
            Assert.Equal(403, post(page + "/privacy", "{\"security\":{\"accountAccess\":[{\"id\":\"" + other + "\",\"role\":\"Author\"}]}}", _other).Status);
            // The new list keeps the owner's Author entry and adds the other user as Reader.
            Assert.Equal(200, post(page + "/privacy", "{\"security\":{\"accountAccess\":[{\"id\":\"" + user + "\",\"role\":\"Author\"},{\"id\":\"" + other + "\",\"role\":\"Reader\"}]}}", _user).Status);
            var after = JObject.Parse(post(page + "/privacy/check", check, _user).Body);

            Assert.Equal("False False", string.Join(" ", before["users"][0]["allowed"], before["groups"][0]["allowed"]));
            // After the change the user is allowed, but the group still isn't.
            Assert.Equal("True False", string.Join(" ", after["users"][0]["allowed"], after["groups"][0]["allowed"]));
            Assert.Equal(200, status("GET", page, _other));
            // An empty list takes the other user's access away again, so the list is replaced
            // rather than merged.
            Assert.Equal(200, post(page + "/privacy", "{\"security\":{\"accountAccess\":[],\"groupAccess\":[]}}", _user).Status);
            Assert.Equal(403, status("GET", page, _other));
        }

        [Fact]
        public void FollowingStreamsAndPhrasesIsListedAndUndone()
        {
            string user = id(_user);
            string page = created(post("streams/pages", "{\"name\":\"Marketing\"}", _user));
            // Every follow is posted as the other user; the reply body is returned so error
            // messages can be checked.
            Func<string, string> follow = body => post("streams/my/subscriptions", body, _other).Body;

            follow("{\"url\":\"" + Base + "streams/" + user + "/activities\",\"isSubscribed\":true}");
            // The page is followed with notifications off and marked as a favourite.
            follow("{\"url\":\"" + Base + page + "/activities\",\"isSubscribed\":true,\"notifications\":false,\"isFavorite\":true}");
            follow("{\"url\":\"" + Base + created(post("streams/tags", "{\"name\":\"roadmap\"}", _user)) + "/activities\",\"isSubscribed\":true}");
            follow("{\"phrase\":\"quarterly numbers\",\"isSubscribed\":true}");
            // Each line holds name, type, whether notifications are on and the feed count; these
            // lists are read before the user is unfollowed below.
            var following = get("streams/my/subscriptions", _other)["streams"].Select(x => x["name"] + " " + x["type"] + " " + x["enableNotification"] + " " + x["feeds"].Count()).ToList();
            var pages = get("streams/my/subscriptions?type=page", _other)["streams"].Select(x => (string)x["name"]).ToList();
            var followers = get("streams/" + user + "/subscribers", _user)["streams"].Select(x => (string)x["name"]).ToList();
            follow("{\"url\":\"" + Base + "streams/" + user + "/activities\",\"isSubscribed\":false}");

            // The page is listed with type group and, like the phrase, with notifications off.
            Assert.Equal(new[] { "Fay Fox user True 1", "Marketing group False 1", "quarterly numbers phrase False 1", "roadmap tag True 1" }, following);
            Assert.Equal(new[] { "Marketing" }, pages);
            Assert.Equal(new[] { (string)get("streams/my", _other)["name"] }, followers);
            // Read after the user was unfollowed, so no user-type subscriptions remain.
            Assert.Empty(get("streams/my/subscriptions?type=user", _other)["streams"]);
            Assert.Equal("{\"error\":{\"message\":\"You may not modify your subscription to yourself.\"}}", follow("{\"url\":\"" + Base + "streams/" + id(_other) + "/activities\",\"isSubscribed\":false}"));
            Assert.Equal("{\"error\":{\"message\":\"The subscription URL was not found.\"}}", follow("{\"url\":\"http://elsewhere.example/x\",\"isSubscribed\":true}"));
            // A customer can still be followed, and lists the other user as its subscriber.
            string client = customer("followed@example.com", "followed-password");
            follow("{\"url\":\"" + Base + "streams/" + id(client) + "/activities\",\"isSubscribed\":true}");
            Assert.Equal(new[] { (string)get("streams/my", _other)["name"] }, get("streams/my/subscribers", client)["streams"].Select(x => (string)x["name"]));
        }

        [Fact]
        public void AnAdministratorInvitesDisablesAndEditsUsers()
        {
            int mails = _streams.Mail.Messages.Length;
            // The invited user goes into the group named Customers; the new account is then found
            // among its members by email address.
            Assert.Equal(200, post("streams/invites", "{\"profile\":{\"emailAddress\":\"cy@example.com\",\"firstName\":\"Cy\",\"title\":\"Buyer\",\"groups\":\"Customers\"},\"customMessage\":\"Welcome, Cy!\"}", _admin).Status);
            string cy = (string)get("access/groups/" + DatabaseConstants.GroupIds.Customers + "/members", _admin)["users"].Single(x => (string)x["emailAddress"] == "cy@example.com")["id"];
            // A fresh invite leaves the account disabled with an invite pending.
            var pending = get("streams/" + cy + "/status", _admin);
            Assert.Equal(200, post("streams/" + cy + "/invite", "{\"resend\":true,\"customMessage\":\"Once more\"}", _admin).Status);
            Assert.Equal(403, post("streams/" + cy + "/invite", "{\"resend\":true}", _user).Status);
            var sent = _streams.Mail.Messages.Skip(mails).ToArray();

            Assert.Equal("True True", pending["disabled"] + " " + pending["pendingInvite"]);
            Assert.Equal(2, sent.Length);
            Assert.Contains("Welcome, Cy!", sent[0]);
            Assert.Contains("Once more", sent[1]);
            // Resending with resend set to false gives 404.
            Assert.Equal(404, post("streams/" + cy + "/invite", "{\"resend\":false}", _admin).Status);
            Assert.Equal(403, post("streams/invites", "{\"profile\":{\"emailAddress\":\"dd@example.com\"}}", _user).Status);

            string other = id(_other);
            // Disabling the other user ends both its existing cookie (401) and its sign-in; the
            // last step turns it back on, so later tests on the shared site can still use it.
            Assert.Equal(200, post("streams/" + other + "/status", "{\"enabled\":false}", _admin).Status);
            Assert.Equal(401, status("GET", "streams/my", _other));
            Assert.Contains("<Success>false</Success>", _site.Send("POST", "access/login", "application/x-www-form-urlencoded", "userName=other@example.com&password=other-password").Body);
            Assert.Equal(403, post("streams/" + other + "/status", "{\"enabled\":true}", _user).Status);
            Assert.Equal(200, post("streams/" + other + "/status", "{\"enabled\":true}", _admin).Status);

            Assert.Equal(200, post("streams/my/profile", "{\"firstName\":\"Fay\",\"lastName\":\"Fox\",\"title\":\"Lead\",\"emailAddress\":\"fay@example.com\"}", _user).Status);
            Assert.Equal("Lead user@example.com", get("streams/my", _user)["title"] + " " + get("streams/my", _user)["emailAddress"]);
            Assert.Equal(403, post("streams/" + other + "/profile", "{\"firstName\":\"X\"}", _user).Status);
            // The administrator can change another user's name and address, while the handle stays
            // the original login name.
            Assert.Equal(200, post("streams/" + other + "/profile", "{\"firstName\":\"Olga\",\"emailAddress\":\"olga@example.com\"}", _admin).Status);
            Assert.Equal("Olga olga@example.com", get("streams/" + other, _user)["name"] + " " + get("streams/" + other, _user)["emailAddress"]);
            Assert.Equal("other@example.com", (string)get("streams/" + other + "/handle", _user)["handle"]);
        }

        [Fact]
        public void NotificationAndLanguageSettingsAreTheUsersOwn()
        {
            string other = id(_other);
            // On a new account every notification flag is false.
            var before = get("streams/my/settings/notification", _other)["notificationSetting"];

            Assert.Equal(200, post("streams/my/settings/notification", "{\"notificationSetting\":{\"commentDisabled\":true,\"directMessageDisabled\":true}}", _other).Status);
            var after = get("streams/my/settings/notification", _other)["notificationSetting"];
            Assert.Equal(200, post("streams/my/settings/language", "{\"language\":\"fr-FR\"}", _other).Status);

            Assert.All(before.Children<JProperty>(), x => Assert.False((bool)x.Value));
            Assert.Equal(new[] { "commentDisabled", "directMessageDisabled" }, after.Children<JProperty>().Where(x => (bool)x.Value).Select(x => x.Name));
            // The language is checked in the data store through Site.Language, by login name.
            Assert.Equal("fr-FR", _site.Language("other@example.com"));
            // Another user's settings can be neither read nor changed.
            Assert.Equal(403, _site.Send("GET", "streams/" + other + "/settings/notification", cookie: _user).Status);
            Assert.Equal(403, post("streams/" + other + "/settings/language", "{\"language\":\"de\"}", _user).Status);
        }

        [Fact]
        public void AStreamInvitationReachesUsersGroupMembersAndNewCustomers()
        {
            // A page only the user may read.
            string page = created(post("streams/pages", "{\"name\":\"Launch\",\"security\":{\"accountAccess\":[{\"id\":\"" + id(_user) + "\",\"role\":\"Author\"}]}}", _user));
            // A new group made by the administrator, with the other user as its only member.
            string group = _site.PostJson("access/groups", "{\"name\":\"Launch crew\"}", _admin).Header("Location").Substring(Base.Length);
            _site.PostJson(group, "{\"name\":\"Launch crew\",\"users\":[\"" + id(_other) + "\"]}", _admin);
            int mails = _streams.Mail.Messages.Length;

            // Inviting by group URL mails each member with the personal message and grants access,
            // so the other user can then read the page.
            Assert.Equal(200, post(page + "/invites", "{\"groups\":[\"" + Base + "streams/" + group.Split('/').Last() + "\"],\"personalMessage\":\"Join the launch\"}", _user).Status);
            // Inviting an outside address mails it an invite code and adds the address to the
            // Customers members.
            Assert.Equal(200, post(page + "/invites", "{\"emails\":[\"partner@other.example\"]}", _user).Status);
            var sent = _streams.Mail.Messages.Skip(mails).ToArray();

            Assert.Contains("To: " + get("streams/my", _other)["emailAddress"], sent[0]);
            Assert.Contains("Join the launch", sent[0]);
            Assert.Equal(200, status("GET", page, _other));
            Assert.Contains("To: partner@other.example", sent[1]);
            Assert.Contains("invite code", sent[1]);
            Assert.Contains("partner@other.example", _site.Send("GET", "access/groups/" + DatabaseConstants.GroupIds.Customers + "/members", cookie: _admin).Body);
        }
    }
}
