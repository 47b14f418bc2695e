using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pulse.Services.Tests
{
    /// <summary>
    /// The administrator's operations of configuration/ and enterprise/, after the first-run setup.
    /// </summary>
    public class ConfigurationTests : IClassFixture<SignedInSite>
    {
        const string Federated = "Pulse.FederatedAuthenticationProviderDescription, Pulse.Services";
        const string Sales = "b697701a-a901-4631-ae3b-ed403020c5d1", SalesManagers = "3727afa7-5a41-4311-9782-d11cf6f03123", Support = "67d9378f-475c-4b09-993f-59d974c2c3a8";
        readonly Site _site;
        readonly string _cookie;

        public ConfigurationTests(SignedInSite signedIn)
        {
            _site = signedIn.Site;
            _cookie = signedIn.Cookie;
        }

        Reply post(string path, string json)
        {
            return _site.PostJson(path, json, _cookie);
        }

        Reply get(string path)
        {
            return _site.Send("GET", path, accept: "application/json", cookie: _cookie);
        }

        Reply delete(string path)
        {
            return _site.Send("DELETE", path, cookie: _cookie);
        }

        static string error(string message)
        {
            return "{\"error\":{\"message\":\"" + message + "\"}}";
        }

        static string domainWindows(Guid id, string domain, string password)
        {
            return "{\"provider\":{\"$type\":\"Pulse.DomainWindowsAuthenticationProviderDescription, Pulse.Services\",\"id\":\"" + id +
                   "\",\"name\":\"Corp\",\"domain\":\"" + domain + "\",\"userName\":\"pulse-sync\",\"password\":\"" + password + "\"}}";
        }

        [Fact]
        public void TheQueueIsStoredOnlyWhenTheBrokerAnswers()
        {
            var refused = post("configuration/queue", "{\"type\":\"rabbitmq\",\"server\":\"localhost:1\"}");
            Assert.Equal(error("Unable to connect to queue."), refused.Body);
            Assert.Null(_site.QueueConnectionString);

            var stored = post("configuration/queue", "{\"type\":\"rabbitmq\",\"server\":\"localhost\",\"mirrored\":true}");
            Assert.Equal(200, stored.Status);
            Assert.Equal("amqp://localhost/?x-ha-policy=all", _site.QueueConnectionString);
        }

        [Fact]
        public void GeneratingAuthenticationKeysGivesANewPublicKeyEachTime()
        {
            string first = (string)JObject.Parse(post("configuration/authentication-keys", "{\"generate\":true}").Body)["authenticationKey"];
            string second = (string)JObject.Parse(post("configuration/authentication-keys", "{\"generate\":true}").Body)["authenticationKey"];

            Assert.Contains("<Modulus>", first);
            Assert.DoesNotContain("<D>", first);
            Assert.NotEqual(first, second);
            Assert.Equal(second, _site.Setting("AuthenticationKey"));
        }

        [Fact]
        public void TheRootCertificateIsAPfxWithItsKeyAndCanBeRenewed()
        {
            var first = get("configuration/certificate?password=chosen");
            var certificate = new X509Certificate2(first.Data, "chosen");
            Assert.Equal("attachment; filename=certificate.pfx", first.Header("content-disposition"));
            Assert.Equal("CN=Pulse Root", certificate.Subject);
            Assert.True(certificate.HasPrivateKey);

            Assert.Equal(200, post("configuration/certificate", "{}").Status);
            Assert.Equal(400, get("configuration/certificate").Status);
            Assert.NotEqual(certificate.Thumbprint, new X509Certificate2(get("configuration/certificate?password=chosen").Data, "chosen").Thumbprint);
            // X.509 serial numbers are positive: the first hex digit is below 8.
            var serials = Enumerable.Range(0, 8).Select(x => post("configuration/certificate", "{}").Status + " " + new X509Certificate2(get("configuration/certificate?password=chosen").Data, "chosen").SerialNumber).ToList();
            Assert.All(serials, x => Assert.Matches("^200 [0-7]", x));
        }

        [Fact]
        public void AuthenticationProvidersAreCreatedReadUpdatedAndDeleted()
        {
            var id = Guid.NewGuid();
            string path = "configuration/authentication-providers/" + id;

            var created = post("configuration/authentication-providers", "{\"provider\":{\"$type\":\"" + Federated + "\",\"id\":\"" + id + "\",\"name\":\"ADFS\"}}");
            var second = post("configuration/authentication-providers", "{\"provider\":{\"$type\":\"" + Federated + "\",\"id\":\"" + Guid.NewGuid() + "\",\"name\":\"Other\"}}");
            var updated = post(path, "{\"provider\":{\"$type\":\"" + Federated + "\",\"name\":\"ADFS 2.0\"}}");
            var read = JObject.Parse(get(path).Body)["provider"];
            var listed = JObject.Parse(get("configuration/authentication-providers").Body)["providers"];

            Assert.Equal(201, created.Status);
            Assert.Equal("http://127.0.0.1:8080/services/public/" + path, created.Header("Location"));
            Assert.Equal(error("Cannot configure more than one ADFS 2.0 authentication provider."), second.Body);
            Assert.Equal(200, updated.Status);
            Assert.Equal(Federated, (string)read["$type"]);
            Assert.Equal("ADFS 2.0", (string)read["Name"]);
            Assert.Contains(listed, x => (Guid)x["Id"] == id);
            Assert.Equal(200, delete(path).Status);
            Assert.Equal(404, get(path).Status);
            Assert.Equal(404, delete(path).Status);
        }

        [Fact]
        public void AWindowsDomainProviderIsCheckedAgainstTheDirectory()
        {
            var unknownDomain = post("configuration/authentication-providers", domainWindows(Guid.NewGuid(), "nowhere.local", "sync-password"));
            var wrongPassword = post("configuration/authentication-providers", domainWindows(Guid.NewGuid(), "example.local", "wrong"));
            var right = post("configuration/authentication-providers", domainWindows(Guid.NewGuid(), "EXAMPLE.local", "sync-password"));

            Assert.Equal(400, unknownDomain.Status);
            Assert.Equal(error("Domain server cannot be contacted."), unknownDomain.Body);
            Assert.Equal(400, wrongPassword.Status);
            Assert.Equal(error("Active Directory Credential is invalid."), wrongPassword.Body);
            Assert.Equal(201, right.Status);
        }

        [Fact]
        public void DomainSecurityProvidersAreStoredWhenEachIsValid()
        {
            string provider = "{\"$type\":\"Pulse.DomainWindowsSecurityProviderDescription, Pulse.Services\",\"id\":\"" + Guid.NewGuid() + "\",\"name\":\"Corp\",\"domain\":\"{0}\"}";

            var stored = post("configuration/domain-security-providers", "{\"providers\":[" + provider.Replace("{0}", "example.local") + "]}");
            var invalid = post("configuration/domain-security-providers", "{\"providers\":[" + provider.Replace("{0}", "nowhere.local") + "]}");
            var read = JObject.Parse(get("configuration/domain-security-providers").Body)["providers"];

            Assert.Equal(200, stored.Status);
            Assert.Equal(400, invalid.Status);
            Assert.Equal(error("Domain security provider is invalid."), invalid.Body);
            Assert.Equal("example.local", (string)read.Single()["Domain"]);
        }

        [Fact]
        public void GeneralSettingsAreStored()
        {
            var reply = _site.Send("POST", "configuration/general", "text/xml",
                "<settings><sfsSettings><sfsFolder>/srv/mail</sfsFolder><sfsPollFrequency>5</sfsPollFrequency></sfsSettings><smtpHost>mail.example.com</smtpHost><smtpPort>25</smtpPort>" +
                "<notificationEmailConfig><type>domain</type><domain>example.com</domain></notificationEmailConfig><windowsAutoLoginIPRanges>10.0.0.1-10.0.0.9</windowsAutoLoginIPRanges>" +
                "<messageArchiveTaskMaxAgeInSeconds>60</messageArchiveTaskMaxAgeInSeconds><logRetentionDays>30</logRetentionDays></settings>", cookie: _cookie);

            Assert.Equal(200, reply.Status);
            Assert.Equal("Sfs /srv/mail 00:05:00 mail.example.com 25 Pulse.DynamicDomainNotificationEmailConfig 00:01:00 30",
                string.Join(" ", new[] { "IncomingMailType", "IncomingMailHost", "IncomingMailTaskFrequency", "SmtpHost", "SmtpPort", "NotificationEmailConfig", "MessageArchiveTaskMaxAge", "LogRetentionDays" }.Select(_site.Setting)));
            Func<bool, int> encoding = on => post("configuration/general", "{\"sfsSettings\":{},\"logRetentionDays\":30,\"enableVideoEncoding\":" + on.ToString().ToLower() +
                ",\"enableGpuEncoding\":false,\"videoEncodingEngine\":\"FFmpeg\",\"encodingOptions\":[\"h264\"]}").Status;
            Assert.Equal(200, encoding(true));
            Assert.Equal("True FFmpeg h264", string.Join(" ", new[] { "EnableVideoEncoding", "TranscodingEngine", "EncodingOptions" }.Select(_site.Setting)));
            Assert.Equal(200, encoding(false));
            Assert.Equal("False", _site.Setting("EnableVideoEncoding"));
        }

        [Fact]
        public void GeneralSettingsAreRefusedWithTheRuleTheyBreak()
        {
            Assert.Equal(error("Cannot specify both EwsSettings and Pop3Settings."), post("configuration/general", "{\"ewsSettings\":{},\"pop3Settings\":{},\"logRetentionDays\":1}").Body);
            Assert.Equal(error("Must specify either EwsSettings, Pop3Settings, or SfsSettings."), post("configuration/general", "{\"logRetentionDays\":1}").Body);
            Assert.Equal(error("Log retention days must be greater than or equal to one."), post("configuration/general", "{\"sfsSettings\":{}}").Body);
            Assert.Equal(error("SMTP Port is required when an SMTP Host is specified."), post("configuration/general", "{\"sfsSettings\":{},\"smtpHost\":\"mail\",\"logRetentionDays\":1}").Body);
            Assert.Equal(error("Windows Auto Login IP Ranges must contain valid IP ranges. IP range '10.0.0.1' is not valid."),
                post("configuration/general", "{\"sfsSettings\":{},\"windowsAutoLoginIPRanges\":\"10.0.0.1\",\"logRetentionDays\":1}").Body);
            Assert.Equal(error("Type 'sms' is unknown.  Expected 'static', 'domain', or 'plussing'"),
                post("configuration/general", "{\"sfsSettings\":{},\"notificationEmailConfig\":{\"type\":\"sms\"},\"logRetentionDays\":1}").Body);
        }

        [Fact]
        public void CdnSettingsAreCreatedUpdatedAssignedAndDeleted()
        {
            var created = post("configuration/cdn", "{\"cdnConfig\":{\"type\":\"aws\",\"name\":\"Videos\",\"s3BucketName\":\"videos\",\"cloudFrontLinkExpiration\":\"24 hours\"}}");
            string id = (string)JObject.Parse(get("configuration/cdn").Body)["cdnconfigsettings"].Single(x => (string)x["name"] == "Videos")["id"];
            var updated = post("configuration/cdn", "{\"cdnConfig\":{\"type\":\"aws\",\"id\":\"" + id.ToUpperInvariant() + "\",\"name\":\"Films\",\"s3BucketName\":\"films\",\"cloudFrontLinkExpiration\":\"2 days\"}}");
            var assigned = post("configuration/cdn-setfiletype", "{\"videocdnid\":\"" + id + "\"}");
            var read = JObject.Parse(get("configuration/cdn").Body)["cdnconfigsettings"].Single(x => (string)x["id"] == id);
            var unknown = post("configuration/cdn", "{\"cdnConfig\":{\"type\":\"azure\",\"name\":\"Blobs\"}}");

            Assert.Equal(200, created.Status);
            Assert.Equal(200, updated.Status);
            Assert.Equal(200, assigned.Status);
            Assert.Equal("Films films 2 days True False", string.Join(" ", read["name"], read["s3BucketName"], read["cloudFrontLinkExpiration"], read["forVideo"], read["forDocument"]));
            Assert.Equal(error("Type 'azure' is unknown.  Expected 'aws'."), unknown.Body);
            Assert.Equal(200, delete("configuration/cdn/" + id).Status);
            Assert.DoesNotContain(id, get("configuration/cdn").Body);
        }

        [Fact]
        public void EntityTypesAreCreatedReadUpdatedAndDeleted()
        {
            var created = post("configuration/entity-types", "{\"name\":\"Customer\",\"pluralName\":\"Customers\",\"code\":\"customer\"}");
            string path = created.Header("Location").Substring("http://127.0.0.1:8080/services/public/".Length);
            var updated = _site.Send("POST", path, "text/xml", "<entityType><name>Client</name><pluralName>Clients</pluralName><code>client</code></entityType>", cookie: _cookie);

            Assert.Equal(201, created.Status);
            Assert.Equal(200, updated.Status);
            Assert.Equal("{\"id\":\"" + path.Split('/').Last() + "\",\"name\":\"Client\",\"pluralName\":\"Clients\",\"code\":\"client\",\"isSystem\":false}",
                JObject.Parse(get(path).Body)["item"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Contains(JObject.Parse(get("configuration/entity-types").Body)["items"], x => (string)x["code"] == "user" && (bool)x["isSystem"]);
            Assert.Equal(200, delete(path).Status);
            Assert.Equal(404, get(path).Status);
            Assert.Equal(404, post(path, "{\"name\":\"Client\"}").Status);
            Assert.Equal(404, delete(path).Status);
        }

        [Fact]
        public void FileSourcesAreCreatedReadUpdatedAndDeletedWithTheirEntityTypesCleaned()
        {
            var created = post("configuration/file-sources", "{\"name\":\"Share\",\"url\":\"file:///srv/share\",\"entityTypes\":\" customer, ,user \"}");
            string path = created.Header("Location").Substring("http://127.0.0.1:8080/services/public/".Length);
            var read = JObject.Parse(get(path).Body)["item"];
            var updated = post(path, "{\"name\":\"Archive\",\"url\":\"file:///srv/archive\",\"entityTypes\":\", ,\"}");
            var listed = JObject.Parse(get("configuration/file-sources").Body)["items"].Single(x => (string)x["id"] == path.Split('/').Last());

            Assert.Equal(201, created.Status);
            Assert.Equal("Share file:///srv/share customer,user", string.Join(" ", read["name"], read["url"], read["entityTypes"]));
            Assert.Equal(200, updated.Status);
            Assert.Equal("Archive file:///srv/archive ", string.Join(" ", listed["name"], listed["url"], listed["entityTypes"]));
            Assert.Equal(200, delete(path).Status);
            Assert.Equal(404, get(path).Status);
            Assert.Equal(404, delete(path).Status);
        }

        [Fact]
        public void ImportedUsersJoinTheGroupsTheyName()
        {
            var imported = _site.Send("POST", "configuration/import-users", "text/csv",
                "EmailAddress,FirstName,LastName,Location,Cell,Phone,Title,Department,Groups\r\n" +
                "ann@import.example,Ann,Lee,Oslo,,555,\"Head, Sales\",Sales,\"Customers; Administrators\"\r\n" +
                "bo@import.example,Bo,Berg,,,,,,\r\n", cookie: _cookie);
            var rejected = _site.Send("POST", "configuration/import-users", "text/csv", "EmailAddress,Groups\ncy@import.example,Nobody\n", cookie: _cookie);

            Assert.Equal(200, imported.Status);
            var ann = JObject.Parse(get("access/groups/" + Pulse.Data.DatabaseConstants.GroupIds.Customers + "/members").Body)["users"].Single();
            Assert.Equal("Ann Lee Head, Sales Oslo 555 True", string.Join(" ", ann["name"], ann["title"], ann["location"], ann["phone"], ann["enabled"]));
            Assert.Contains("ann@import.example", get("access/groups/" + Pulse.Data.DatabaseConstants.GroupIds.Administrators + "/members").Body);
            Assert.Contains("bo@import.example", get("access/groups/" + Pulse.Data.DatabaseConstants.GroupIds.Employees + "/members").Body);
            Assert.Equal("<result><error><message>Row 1: there is no group 'Nobody'.</message></error></result>", rejected.Body);
            Assert.DoesNotContain("cy@import.example", get("access/groups/" + Pulse.Data.DatabaseConstants.GroupIds.AllUsers + "/members").Body);
        }

        [Fact]
        public void AnUnhandledErrorIsLoggedUnderTheIdItsTraceLineNames()
        {
            var malformed = get("configuration/log-entry/not-a-guid");
            string id = Regex.Matches(_site.Output, "Log entry ([0-9a-f-]{36}): Unhandled exception").Cast<Match>().Last().Groups[1].Value;
            var entry = JObject.Parse(get("configuration/log-entry/" + id).Body);

            Assert.Equal(500, malformed.Status);
            Assert.Equal("Server Error", malformed.Body);
            Assert.Equal(12001, (int)entry["EventId"]);
            Assert.Contains("FormatException", (string)entry["Message"]);
            Assert.Equal(404, get("configuration/log-entry/" + Guid.NewGuid()).Status);
        }

        [Fact]
        public void ActivationIsNotFound()
        {
            Assert.Equal(404, post("configuration/activate", "{}").Status);
        }

        [Fact]
        public void DirectoryGroupsAreFoundByPhraseNameAndId()
        {
            var provider = Guid.NewGuid();
            post("configuration/authentication-providers", domainWindows(provider, "example.local", "sync-password"));

            var found = JObject.Parse(get("enterprise/groups/" + provider + "?p=ALE").Body)["groups"];
            var everywhere = JObject.Parse(get("enterprise/groups/all?p=port").Body)["groups"];

            Assert.Equal(new[] { Sales + " Sales " + provider, SalesManagers + " Sales Managers " + provider }, found.Select(x => string.Join(" ", x["id"], x["name"], x["authenticationProviderId"])));
            Assert.Contains(everywhere, x => (string)x["id"] == Support);
            Assert.DoesNotContain(everywhere, x => (string)x["id"] == Sales);
            Assert.Equal("{\"id\":\"" + Support + "\",\"name\":\"Support\"}", JObject.Parse(get("enterprise/groups/support?idType=name").Body).ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("{\"id\":\"" + Support + "\",\"name\":\"Support\"}", JObject.Parse(get("enterprise/groups/" + Support + "?idType=id").Body).ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(error("Invalid idType parameter"), get("enterprise/groups/support?idType=sid").Body);
            Assert.Equal(401, _site.Send("GET", "enterprise/groups/support?idType=name").Status);

            // A group of a later provider, and one without a name.
            post("configuration/authentication-providers", domainWindows(Guid.NewGuid(), "example.org", "sync-password"));
            Assert.Equal("Marketing", (string)JObject.Parse(get("enterprise/groups/marketing?idType=name").Body)["name"]);
            Assert.Equal("Marketing", (string)JObject.Parse(get("enterprise/groups/5d0e6a1c-3b8f-4e27-9c14-7a2f8b9d0e31?idType=id").Body)["name"]);
            Assert.Contains(JObject.Parse(get("enterprise/groups/all").Body)["groups"], x => (string)x["id"] == "e2b7c4f0-9a16-4d53-8f0b-1c6d3e5a7b92");
        }
    }
}
