/*
 * Drives the site's access endpoints over HTTP: password authorization for clients, forms tickets,
 * mailed invitations, registration by invite code, group management and the OAuth implicit grant.
 * MailingSite is the class fixture that xUnit builds once and hands to every AccessTests instance.
 * Its constructor points the site's SMTP settings at a local mail sink and then registers one user
 * through a real invitation, so tests can pull invite codes out of captured mail. Because the site
 * and mailbox persist across tests, each test uses its own addresses and reads only the mail it
 * caused.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// A set-up site whose mail goes to the SMTP sink, with one registered user.
    /// </summary>
    public class MailingSite : SignedInSite, IDisposable
    {
        /// <summary>
        /// Captures the site's outgoing mail; Invite reads invite codes from its Messages, and
        /// every test shares this one sink.
        /// </summary>
        public readonly MailSink Mail;
        /// <summary>
        /// Sign-in cookie of the user registered in the constructor; tests use it to show that a
        /// non-administrator is refused.
        /// </summary>
        public readonly string UserCookie;

        /// <summary>
        /// The order matters: SMTP must point at the sink's port before Register runs, because
        /// Register only works if it can find the invitation mail. The posted settings also fix the
        /// notification sender, which a later test checks in the From header.
        /// </summary>
        public MailingSite()
        {
            Mail = new MailSink(Site.Root);
            Site.PostJson("configuration/general", "{\"sfsSettings\":{},\"smtpHost\":\"127.0.0.1\",\"smtpPort\":" + Mail.Port +
                ",\"notificationEmailConfig\":{\"type\":\"static\",\"displayName\":\"Pulse\",\"email\":\"pulse@example.com\"},\"logRetentionDays\":30}", Cookie);
            UserCookie = Register("user@example.com", "user-password").Cookie;
        }

        /// <summary>
        /// Invites the address and registers with the code the invitation mail carries.
        /// </summary>
        public Reply Register(string address, string password)
        {
            // Convenience form of the three-argument overload, which lets a test reuse a code or
            // pair it with a different address.
            return Register(Invite(address), address, password);
        }

        /// <summary>
        /// Invites the address and answers the code the invitation mail carries.
        /// </summary>
        public string Invite(string address)
        {
            Site.PostJson("access/invites", "{\"emailAddresses\":[\"" + address + "\"]}", Cookie);
            // Last is used because an address can be invited more than once while the fixture
            // lives. If no captured message names the address, Last throws; if the text has no
            // code, the group value is an empty string.
            return Regex.Match(Mail.Messages.Last(x => x.Contains("To: " + address)), "invite code ([0-9a-f]+)").Groups[1].Value;
        }

        /// <summary>
        /// Sent without a cookie, so registration works anonymously; the first and last names are
        /// fixed, and listings later show them.
        /// </summary>
        public Reply Register(string code, string address, string password)
        {
            // The values are concatenated into JSON unescaped, so the address, code and password
            // must not contain quotes or backslashes.
            return Site.PostJson("access/registrations", "{\"inviteCode\":\"" + code + "\",\"emailAddress\":\"" + address +
                "\",\"firstName\":\"Fay\",\"lastName\":\"Fox\",\"loginType\":\"password\",\"loginValue\":\"" + password + "\"}");
        }

        /// <summary>
        /// Called by xUnit after the class's tests finish, which closes the sink.
        /// </summary>
        public void Dispose()
        {
            Mail.Dispose();
        }
    }

    /// <summary>
    /// Admin calls use the Cookie inherited by the fixture, and user-level calls use UserCookie.
    /// </summary>
    public class AccessTests : IClassFixture<MailingSite>
    {
        /// <summary>
        /// The site accepts LocalClient for password authorization and OAuth; it answers the key
        /// named Android with 403 "Unsupported Client".
        /// </summary>
        const string LocalClient = "7ad92269-8716-4c6d-8195-2457ea9b2d6e", Android = "7efd5976-9510-48b6-95d2-daf7fe42b90e";
        readonly MailingSite _mailing;
        readonly Site _site;

        public AccessTests(MailingSite mailing)
        {
            _mailing = mailing;
            _site = mailing.Site;
        }

        /// <summary>
        /// Posted with no cookie; the JSON body alone carries the client key or tokenRequirement,
        /// plus the credentials.
        /// </summary>
        Reply authorize(string body)
        {
            return _site.PostJson("access/authorize", body);
        }

        /// <summary>
        /// Reads the token or ticket from the reply's "value" field; this throws if the body is not
        /// a JSON object.
        /// </summary>
        static string value(Reply reply)
        {
            return (string)JObject.Parse(reply.Body)["value"];
        }

        /// <summary>
        /// access/check replies in XML, so the result is found by matching the isAuthenticated
        /// element in the text.
        /// </summary>
        bool signedIn(string cookie)
        {
            return _site.Send("GET", "access/check", cookie: cookie).Body.Contains("<isAuthenticated>true</isAuthenticated>");
        }

        [Fact]
        public void AClientGetsATokenThatSignsTheUserIn()
        {
            string token = value(authorize("{\"clientKey\":\"" + LocalClient + "\",\"userName\":\"user@example.com\",\"password\":\"user-password\"}"));
            var wrongPassword = authorize("{\"clientKey\":\"" + LocalClient + "\",\"userName\":\"user@example.com\",\"password\":\"wrong\"}");
            var oldAndroid = authorize("{\"clientKey\":\"" + Android + "\",\"userName\":\"user@example.com\",\"password\":\"user-password\"}");

            Assert.Contains("<isAuthenticated>true</isAuthenticated>", _site.Send("GET", "access/check?access_token=" + token).Body);
            // Appending one character turns the token into an unknown one, which must give 401
            // rather than an anonymous success.
            Assert.Equal(401, _site.Send("GET", "access/check?access_token=" + token + "x").Status);
            Assert.Equal(401, wrongPassword.Status);
            Assert.Equal("{\"error\":{\"message\":\"Unable to authenticate user\"}}", wrongPassword.Body);
            Assert.Equal(403, oldAndroid.Status);
            Assert.Equal("{\"error\":{\"message\":\"Unsupported Client\"}}", oldAndroid.Body);
        }

        [Fact]
        public void ATicketWorksAsTheFormsCookieAndOnlyAdministratorsGetOneForOthers()
        {
            // With tokenRequirement "none", the value returned is a forms ticket, used below as
            // the .ASPXAUTH cookie value.
            string own = value(authorize("{\"tokenRequirement\":\"none\",\"userName\":\"user@example.com\",\"password\":\"user-password\"}"));
            // An administrator asks for a ticket on behalf of the fixture user. The 403 on
            // access/invites at 253 shows that the ticket signs in as that user and not as admin.
            string delegated = value(authorize("{\"tokenRequirement\":\"none\",\"userName\":\"admin\",\"password\":\"" + Site.AdminPassword + "\",\"for\":\"user@example.com\"}"));
            // The reverse case: an ordinary user asking for admin's ticket gets 403.
            var refused = authorize("{\"tokenRequirement\":\"none\",\"userName\":\"user@example.com\",\"password\":\"user-password\",\"for\":\"admin\"}");

            Assert.True(signedIn(".ASPXAUTH=" + own));
            Assert.True(signedIn(".ASPXAUTH=" + delegated));
            Assert.Equal(403, _site.Send("GET", "access/invites", cookie: ".ASPXAUTH=" + delegated).Status);
            Assert.Equal(403, refused.Status);
            Assert.Equal("{\"error\":{\"message\":\"Only administrator accounts can create authentication tokens for other users\"}}", refused.Body);
        }

        [Fact]
        public void InvitationsAreMailedAndListedByWhetherTheyAreAccepted()
        {
            // The mailbox already holds the fixture's invitation and those of other tests, so only
            // messages after this count are checked.
            int before = _mailing.Mail.Messages.Length;
            var invited = _site.PostJson("access/invites", "{\"emailAddresses\":[\"gil@example.com\",\"hal@example.com\"],\"personalMessage\":\"Welcome!\"}", _mailing.Cookie);
            var open = _site.Send("GET", "access/invites?filter=not%20accepted", accept: "application/json", cookie: _mailing.Cookie);
            var accepted = _site.Send("GET", "access/invites?filter=accepted", accept: "application/json", cookie: _mailing.Cookie);

            Assert.Equal(200, invited.Status);
            // The two messages are expected in the order the addresses were posted: the first is
            // checked for recipient and sender, the second for message and code.
            var mails = _mailing.Mail.Messages.Skip(before).ToArray();
            Assert.Equal(2, mails.Length);
            Assert.Contains("To: gil@example.com", mails[0]);
            Assert.Contains("From: \"Pulse\" <pulse@example.com>", mails[0]);
            // The personal message comes before a code of exactly 32 hex digits.
            Assert.Matches("Welcome!(.|\\n)*invite code [0-9a-f]{32}", mails[1]);
            Assert.Contains("gil@example.com", open.Body);
            Assert.DoesNotContain("gil@example.com", accepted.Body);
            Assert.Equal(403, _site.PostJson("access/invites", "{\"emailAddresses\":[\"ivy@example.com\"]}", _mailing.UserCookie).Status);
            // One malformed address makes the whole request fail with 500, and 276 shows the valid
            // address in that batch was not stored.
            Assert.Equal(500, _site.PostJson("access/invites", "{\"emailAddresses\":[\"max@example.com\",\"not an address\"]}", _mailing.Cookie).Status);
            Assert.DoesNotContain("max@example.com", _site.Send("GET", "access/invites", cookie: _mailing.Cookie).Body);
        }

        [Fact]
        public void AnInviteCodeRegistersItsUserOnce()
        {
            var registered = _mailing.Register("jo@example.com", "jo-password");
            // A form-encoded login with no cookie confirms that the new password works on its own.
            var login = _site.Send("POST", "access/login", "application/x-www-form-urlencoded", "userName=jo@example.com&password=jo-password");
            // Single throws unless exactly one accepted invite belongs to this address, so no
            // other test may register it.
            var accepted = JObject.Parse(_site.Send("GET", "access/invites?filter=accepted", accept: "application/json", cookie: _mailing.Cookie).Body)["invites"]
                .Single(x => (string)x["user"]["emailAddress"] == "jo@example.com");
            // A code that was never issued gives 404.
            var unknown = _site.PostJson("access/registrations", "{\"inviteCode\":\"0000\",\"loginType\":\"password\",\"loginValue\":\"x\"}");
            string code = _mailing.Invite("lu@example.com");
            var taken = _mailing.Register(code, "jo@example.com", "lu-password");

            Assert.Equal(200, registered.Status);
            Assert.True(signedIn(registered.Cookie));
            Assert.Equal("<result><Success>true</Success></result>", login.Body);
            Assert.Equal("Fay Fox True", string.Join(" ", accepted["user"]["name"], accepted["user"]["enabled"]));
            // A user's url is the public streams base followed by the user's id.
            Assert.Equal("http://127.0.0.1:8080/services/public/streams/" + accepted["user"]["id"], (string)accepted["user"]["url"]);
            Assert.Equal(404, unknown.Status);
            Assert.Contains("The user name is already taken.", taken.Body);
            Assert.Equal(200, _mailing.Register(code, "lu@example.com", "lu-password").Status);
        }

        [Fact]
        public void AGroupIsCreatedRenamedGivenMembersAndDeleted()
        {
            var created = _site.PostJson("access/groups", "{\"name\":\"Pilots\",\"description\":\"First users\"}", _mailing.Cookie);
            // The Location header is absolute; stripping the services base leaves the relative
            // path the Site helpers take.
            string path = created.Header("Location").Substring("http://127.0.0.1:8080/services/public/".Length);
            // The member list of the Employees group is used to find the fixture user's id.
            var members = JObject.Parse(_site.Send("GET", "access/groups/" + Pulse.Data.DatabaseConstants.GroupIds.Employees + "/members", accept: "application/json", cookie: _mailing.Cookie).Body)["users"];
            string user = (string)members.First(x => (string)x["emailAddress"] == "user@example.com")["id"];
            // One post to the group's path renames it, grants public content, sets its members and
            // stores its settings.
            var updated = _site.PostJson(path, "{\"name\":\"Pilot users\",\"canViewPublicContent\":true,\"users\":[\"" + user + "\"],\"groupSettings\":{\"hostSiteUrl\":\"http://intranet.example/\"}}", _mailing.Cookie);
            var group = JObject.Parse(_site.Send("GET", path + "/members", accept: "application/json", cookie: _mailing.Cookie).Body);

            Assert.Equal(200, updated.Status);
            Assert.True((bool)group["canViewPublicContent"]);
            // The only member's display name and avatar link, where the avatar is the user's
            // stream url plus "/avatar".
            Assert.Equal("Fay Fox http://127.0.0.1:8080/services/public/streams/" + user + "/avatar", string.Join(" ", group["users"].Single()["name"], group["users"].Single()["image"]));
            Assert.Equal("<result><groupSettings><hostSiteUrl>http://intranet.example/</hostSiteUrl></groupSettings></result>", _site.Send("GET", path + "/settings", cookie: _mailing.Cookie).Body);
            Assert.Equal(200, _site.Send("DELETE", path, cookie: _mailing.Cookie).Status);
            Assert.Equal(404, _site.Send("GET", path + "/members", cookie: _mailing.Cookie).Status);
        }

        [Fact]
        public void ASystemGroupKeepsItsPublicContentRightAndItsRow()
        {
            // Customers is a system group, so its rules differ from the group created above.
            string path = "access/groups/" + Pulse.Data.DatabaseConstants.GroupIds.Customers;

            // The reply is ignored; only the stored state checked next matters.
            _site.PostJson(path, "{\"name\":\"Customers\",\"canViewPublicContent\":true}", _mailing.Cookie);

            // Matches the pretty-printed JSON text, with a space after the colon, so the right
            // stays false despite the request.
            Assert.Contains("\"canViewPublicContent\": false", _site.Send("GET", path + "/members", accept: "application/json", cookie: _mailing.Cookie).Body);
            // Deleting a system group fails with 500 and leaves the group in place.
            Assert.Equal(500, _site.Send("DELETE", path, cookie: _mailing.Cookie).Status);
            Assert.Equal(403, _site.PostJson("access/groups", "{\"name\":\"Mine\"}", _mailing.UserCookie).Status);
        }

        [Fact]
        public void TheOAuthImplicitGrantAsksOnceThenRedirectsWithAToken()
        {
            // The redirect URI is URL-encoded and state "s1" must come back in every redirect
            // fragment.
            string path = "oauth/authorize?response_type=token&client_id=" + LocalClient + "&redirect_uri=http%3A%2F%2Flocalhost%2Fdone&state=s1";
            // A newly registered user has not yet granted consent, so the consent page appears
            // once.
            var cookie = _mailing.Register("kim@example.com", "kim-password").Cookie;

            // The order matters: the prompt and the denial come before consent, and "again" after
            // consent proves it was remembered.
            var anonymous = _site.Send("GET", path);
            var page = _site.Send("GET", path, cookie: cookie);
            var denied = _site.Send("POST", path, "application/x-www-form-urlencoded", "allow=false", cookie: cookie);
            var allowed = _site.Send("POST", path, "application/x-www-form-urlencoded", "allow=true", cookie: cookie);
            var again = _site.Send("GET", path, cookie: cookie);
            // Asking for response_type=code instead of token is answered through the redirect with
            // unsupported_response_type.
            var code = _site.Send("GET", path.Replace("=token", "=code"), cookie: cookie);
            // A different host or an added port in the redirect gives 400 with no Location header,
            // so nothing is sent to an unregistered address.
            var otherHost = _site.Send("GET", path.Replace("localhost", "elsewhere.example"), cookie: cookie);
            var otherPort = _site.Send("GET", path.Replace("localhost", "localhost%3A9999"), cookie: cookie);
            var unknownClient = _site.Send("GET", path.Replace(LocalClient, Guid.NewGuid().ToString()), cookie: cookie);
            // The offline_access scope is denied even after consent.
            var offline = _site.Send("GET", path + "&scope=offline_access", cookie: cookie);

            Assert.Equal(401, anonymous.Status);
            Assert.Contains("Allow Local client to use your account?", page.Body);
            Assert.Equal("http://localhost/done#error=access_denied&state=s1", denied.Header("Location"));
            Assert.Equal(302, allowed.Status);
            // The whole fragment must match exactly: a hex token, token_type "token", expiry of
            // 3600 and the original state.
            string token = Regex.Match(allowed.Header("Location"), "^http://localhost/done#access_token=([0-9a-f]+)&token_type=token&expires_in=3600&state=s1$").Groups[1].Value;
            Assert.Contains("<isAuthenticated>true</isAuthenticated>", _site.Send("GET", "access/check?access_token=" + token).Body);
            Assert.StartsWith("http://localhost/done#access_token=", again.Header("Location"));
            Assert.Equal("http://localhost/done#error=unsupported_response_type&state=s1", code.Header("Location"));
            Assert.Equal(400, otherHost.Status);
            Assert.Null(otherHost.Header("Location"));
            Assert.Equal(400, otherPort.Status);
            Assert.Equal(400, unknownClient.Status);
            Assert.Equal("unauthorized_client", unknownClient.Body);
            Assert.Equal("http://localhost/done#error=access_denied&state=s1", offline.Header("Location"));
        }
    }
}
