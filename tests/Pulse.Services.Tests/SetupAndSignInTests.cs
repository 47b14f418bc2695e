/*
 * Exercises first-run database setup, forms sign-in and access rules by sending in-process
 * requests to a hosted site. SignedInSite is an xUnit class fixture, so one site is shared by
 * every test of SetupAndSignInTests. That site is configured once with a SQL database and signed
 * in once as the administrator, so a test that changed its state would affect the others.
 * DatabaseTypeTests instead builds a new Site in each test, because each one configures the
 * database differently or needs a site with none.
 */
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// A site after the README's first-run setup, with the administrator's cookie.
    /// </summary>
    public class SignedInSite
    {
        public readonly Site Site = new Site();
        /// <summary>
        /// The reply to the setup request, kept so a test can check its status after the fixture is
        /// built.
        /// </summary>
        public readonly Reply Setup;
        public readonly string Cookie;

        public SignedInSite()
        {
            // Sent without a cookie, because no account exists before setup; with create set to
            // true the SQL database is made, and it then holds what DescribeSetup reports.
            Setup = Site.PostJson("configuration/database", "{\"databaseType\":\"sql\",\"serverName\":\"(local)\",\"databaseName\":\"pulse\",\"create\":true}");
            // Signs in with the credentials Site puts into the environment for the hosted domain;
            // Reply.Cookie turns the Set-Cookie header into a Cookie request header value, or null
            // if no forms cookie was set.
            Cookie = Site.Send("POST", "access/login", "application/x-www-form-urlencoded", "userName=" + Site.AdminUser + "&password=" + Site.AdminPassword).Cookie;
        }
    }

    public class SetupAndSignInTests : IClassFixture<SignedInSite>
    {
        /// <summary>
        /// The DescribeSetup text after setup, in order: site URL, root certificate subject and
        /// whether it has a private key, administrator membership, worker name and feed check, and
        /// whether both RSA keys are present.
        /// </summary>
        const string Initialized = "site http://127.0.0.1:8080; certificate CN=Pulse Root True; admin True; worker Pulse Worker True; keys True";
        readonly SignedInSite _signedIn;

        public SetupAndSignInTests(SignedInSite signedIn)
        {
            _signedIn = signedIn;
        }

        [Fact]
        public void CreatingASqlDatabaseInitializesIt()
        {
            Assert.Equal(200, _signedIn.Setup.Status);
            Assert.Equal(Initialized, _signedIn.Site.DescribeSetup());
        }

        [Fact]
        public void SignInSetsAFormsCookieOnlyForTheRightPassword()
        {
            // Signs in again rather than reusing the fixture cookie, so a right and a wrong
            // password can be compared on the same site.
            var right = _signedIn.Site.Send("POST", "access/login", "application/x-www-form-urlencoded", "userName=admin&password=" + Site.AdminPassword);
            var wrong = _signedIn.Site.Send("POST", "access/login", "application/x-www-form-urlencoded", "userName=admin&password=wrong");

            Assert.Equal("<result><Success>true</Success></result>", right.Body);
            Assert.NotNull(right.Cookie);
            Assert.Equal("<result><Success>false</Success></result>", wrong.Body);
            Assert.Null(wrong.Cookie);
        }

        [Fact]
        public void CheckTellsWhetherTheCallerIsSignedIn()
        {
            // The shared site answers false without a cookie and true with the administrator's; a
            // fresh site with no database configured still answers false.
            Assert.Contains("<isAuthenticated>false</isAuthenticated>", _signedIn.Site.Send("GET", "access/check").Body);
            Assert.Contains("<isAuthenticated>true</isAuthenticated>", _signedIn.Site.Send("GET", "access/check", cookie: _signedIn.Cookie).Body);
            Assert.Contains("<isAuthenticated>false</isAuthenticated>", new Site().Send("GET", "access/check").Body);
        }

        [Fact]
        public void ConfigurationIsForAdministratorsOnly()
        {
            var anonymous = _signedIn.Site.Send("GET", "configuration/authentication-providers", accept: "application/json");
            var admin = _signedIn.Site.Send("GET", "configuration/authentication-providers", accept: "application/json", cookie: _signedIn.Cookie);

            Assert.Equal(401, anonymous.Status);
            // Checks that the 401 reaches the caller as is, with no Location header redirecting to
            // a sign-in page.
            Assert.Null(anonymous.Header("Location"));
            Assert.Equal(200, admin.Status);
            // On a new site the administrator sees an empty list of providers.
            Assert.Contains("\"providers\": []", admin.Body);
        }

        [Fact]
        public void AnOperationThatNeedsASignInRefusesAnonymousCallers()
        {
            // No cookie is sent, so the plain 401 text comes back instead of the members of the
            // Employees group.
            var reply = _signedIn.Site.Send("GET", "access/groups/" + Pulse.Data.DatabaseConstants.GroupIds.Employees + "/members");

            Assert.Equal(401, reply.Status);
            Assert.Equal("Unauthorized", reply.Body);
        }

        [Fact]
        public void AnUnknownRouteIsNotFound()
        {
            var reply = _signedIn.Site.Send("GET", "access/nothing-here");

            Assert.Equal(404, reply.Status);
            Assert.Equal("Not Found", reply.Body);
        }
    }

    public class DatabaseTypeTests
    {
        [Fact]
        public void CreatingAMongoDatabaseInitializesIt()
        {
            var site = new Site();

            // Setup with a Mongo database leaves the same DescribeSetup text as SQL setup.
            var reply = site.PostJson("configuration/database", "{\"databaseType\":\"mongo\",\"serverName\":\"(local)\",\"databaseName\":\"pulse\",\"create\":true}");

            Assert.Equal(200, reply.Status);
            Assert.Equal("site http://127.0.0.1:8080; certificate CN=Pulse Root True; admin True; worker Pulse Worker True; keys True", site.DescribeSetup());
        }

        [Fact]
        public void AnExistingDatabaseIsUsedOnlyWhenItOpens()
        {
            var site = new Site();
            // Sets up the pulse database, signs in and creates a page there, keeping its path by
            // cutting the site's base address off the Location header.
            site.PostJson("configuration/database", "{\"databaseType\":\"sql\",\"serverName\":\"(local)\",\"databaseName\":\"pulse\",\"create\":true}");
            string cookie = site.Send("POST", "access/login", "application/x-www-form-urlencoded", "userName=" + Site.AdminUser + "&password=" + Site.AdminPassword).Cookie;
            string page = site.PostJson("streams/pages", "{\"name\":\"Sales\"}", cookie).Header("Location").Substring("http://127.0.0.1:8080/services/public/".Length);
            // Switches to a newly created database called other; from here configuration calls
            // carry the administrator's cookie, since the site now has accounts.
            site.PostJson("configuration/database", "{\"databaseType\":\"sql\",\"serverName\":\"(local)\",\"databaseName\":\"other\",\"create\":true}", cookie);

            // Without create, a database that can't be opened gives 500 with the server's error
            // text. The existing pulse database is taken back, and the page made before the switch
            // answers 200 again, so its data was kept.
            var missing = site.PostJson("configuration/database", "{\"databaseType\":\"sql\",\"serverName\":\"(local)\",\"databaseName\":\"missing\"}", cookie);
            var existing = site.PostJson("configuration/database", "{\"databaseType\":\"sql\",\"serverName\":\"(local)\",\"databaseName\":\"pulse\"}", cookie);

            Assert.Equal(500, missing.Status);
            Assert.Contains("Cannot open database", missing.Body);
            Assert.Equal(200, existing.Status);
            Assert.Equal(200, site.Send("GET", page, cookie: cookie).Status);
        }

        [Fact]
        public void AQueueNeedsADatabaseFirst()
        {
            // A brand-new Site has no database, so configuring a queue is refused with a JSON
            // error.
            var reply = new Site().PostJson("configuration/queue", "{\"type\":\"rabbitmq\",\"server\":\"localhost\"}");

            Assert.Equal(500, reply.Status);
            Assert.Equal("{\"error\":{\"message\":\"Cannot configure a queue when no database has been configured.  Configure a database first.\"}}", reply.Body);
        }

        [Fact]
        public void AnUnknownDatabaseTypeIsAnErrorInTheRequestedFormat()
        {
            var site = new Site();

            var json = site.PostJson("configuration/database", "{\"databaseType\":\"oracle\",\"serverName\":\"(local)\",\"databaseName\":\"pulse\",\"create\":true}");
            // An XML body with no Accept header gets the same error as XML, while PostJson asks
            // for JSON and gets it as JSON.
            var xml = site.Send("POST", "configuration/database", "text/xml", "<database><databaseType>oracle</databaseType></database>");

            Assert.Equal(500, json.Status);
            Assert.Equal("{\"error\":{\"message\":\"Unknown DatabaseType.\"}}", json.Body);
            Assert.Equal(500, xml.Status);
            Assert.Equal("<result><error><message>Unknown DatabaseType.</message></error></result>", xml.Body);
        }
    }
}
