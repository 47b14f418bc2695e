/*
 * Holds the site's configuration as XML-serializable objects and builds working objects from parts
 * of it. Settings keeps the plain values and the provider lists. The abstract description classes
 * list their subclasses with XmlInclude, so a deserialized list gets back its concrete kinds. Each
 * description builds what it describes: a directory reader over a domain PrincipalContext, a
 * domain probe whose Validate throws on failure, a From address for notifications, or a signed
 * CloudFront link. Nothing is cached, so every such call connects, builds or signs anew.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Mail;
using System.Xml.Serialization;
using Nordetra.Video.Service.Interface;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// The site's settings, one row per database.
    /// </summary>
    public class Settings
    {
        public string SsoUrl { get; set; }
        public string SiteUrl { get; set; }
        public bool EnableClientAccess { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public bool SmtpEnableSsl { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public bool SmtpUseCloudSettings { get; set; }
        public string LyncApplicationName { get; set; }
        public string WordFilter { get; set; }
        public bool EnableVideoEncoding { get; set; }
        public bool EnableGpuEncoding { get; set; }
        public TranscodingEngine TranscodingEngine { get; set; }
        public string EncodingOptions { get; set; }
        public string DefaultLanguage { get; set; }
        public IncomingMailType IncomingMailType { get; set; }
        public string IncomingMailHost { get; set; }
        public string IncomingMailUsername { get; set; }
        public string IncomingMailPassword { get; set; }
        public TimeSpan IncomingMailTaskFrequency { get; set; }
        public bool Pop3EnableSsl { get; set; }
        public string EwsDomain { get; set; }
        public NotificationEmailConfig NotificationEmailConfig { get; set; }
        public TimeSpan MessageArchiveTaskFrequency { get; set; }
        public TimeSpan MessageArchiveTaskMaxAge { get; set; }
        public bool ForceSsl { get; set; }
        public string[] WindowsAutoLoginIPRanges { get; set; }
        public string UserProfileUrl { get; set; }
        public string HostSiteUrl { get; set; }
        public int LogRetentionDays { get; set; }
        public string AuthenticationKey { get; set; }
        public string AuthenticationPrivateKey { get; set; }
        public AuthenticationProviderDescription[] AuthenticationProviders { get; set; }
        public DomainSecurityProviderDescription[] DomainSecurityProviders { get; set; }
        public Version PulseDatabaseVersion { get; set; }

        /// <summary>
        /// Checks a user name and password against the internal logins of the database.
        /// </summary>
        public LoginValidator GetUserNamePasswordValidator(Database database)
        {
            // Each call builds a new validator over the database it is given; no value of this
            // Settings object takes part.
            return new LoginValidator(database);
        }
    }

    public enum IncomingMailType
    {
        None,
        Pop3,
        Ews,
        Sfs
    }

    /// <summary>
    /// XmlInclude lets XmlSerializer write and read the derived classes through the abstract type
    /// of Settings.AuthenticationProviders; a new subclass must be listed here as well.
    /// </summary>
    [XmlInclude(typeof(FederatedAuthenticationProviderDescription))]
    [XmlInclude(typeof(DomainWindowsAuthenticationProviderDescription))]
    public abstract class AuthenticationProviderDescription
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Callers check this before CreateAccountProvider, because the base implementation below
        /// throws.
        /// </summary>
        public abstract bool SupportsAccountSync { get; }

        /// <summary>
        /// Connects to the directory behind the provider; throws when it is misconfigured. Only
        /// providers that support account sync have one.
        /// </summary>
        public virtual IAccountProvider CreateAccountProvider()
        {
            // Federated providers keep this default, so asking them for a directory always fails.
            throw new NotSupportedException("The provider has no directory.");
        }
    }

    /// <summary>
    /// An ADFS 2.0 provider: sign-in only, no account sync.
    /// </summary>
    public class FederatedAuthenticationProviderDescription : AuthenticationProviderDescription
    {
        public override bool SupportsAccountSync
        {
            get { return false; }
        }
    }

    public class DomainWindowsAuthenticationProviderDescription : AuthenticationProviderDescription
    {
        public string Domain { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public override bool SupportsAccountSync
        {
            get { return true; }
        }

        public override IAccountProvider CreateAccountProvider()
        {
            // The PrincipalContext constructor throws when no domain of that name is found or when
            // the user name and password are rejected, so a misconfigured provider fails here
            // rather than on the first query.
            return new DomainWindowsAccountProvider(Id, new PrincipalContext(ContextType.Domain, Domain, UserName, Password));
        }
    }

    /// <summary>
    /// The directory of an authentication provider.
    /// </summary>
    public interface IAccountProvider
    {
        Guid Id { get; }
        IEnumerable<AccountProviderGroup> GetAllGroups();
        AccountProviderGroup GetGroupByName(string name);
        AccountProviderGroup GetGroupById(string id);
    }

    /// <summary>
    /// The groups of a Windows domain, read from its directory with the provider's account.
    /// </summary>
    class DomainWindowsAccountProvider : IAccountProvider
    {
        readonly PrincipalContext _context;

        public DomainWindowsAccountProvider(Guid id, PrincipalContext context)
        {
            Id = id;
            _context = context;
        }

        public Guid Id { get; private set; }

        public IEnumerable<AccountProviderGroup> GetAllGroups()
        {
            using (var searcher = new PrincipalSearcher(new GroupPrincipal(_context)))
            {
                // ToList runs the whole search before the using block disposes the searcher; a
                // lazy Select returned from here would be enumerated after disposal.
                return searcher.FindAll().Select(toGroup).ToList();
            }
        }

        public AccountProviderGroup GetGroupByName(string name)
        {
            // FindByIdentity returns null when no group has the name, and toGroup passes that null
            // on.
            return toGroup(GroupPrincipal.FindByIdentity(_context, IdentityType.Name, name));
        }

        public AccountProviderGroup GetGroupById(string id)
        {
            // The id is the Guid text that toGroup writes; text that does not parse as a Guid
            // finds no group and yields null.
            return toGroup(GroupPrincipal.FindByIdentity(_context, IdentityType.Guid, id));
        }

        static AccountProviderGroup toGroup(Principal principal)
        {
            // Principal.Guid is nullable, and a null Guid turns into an empty Id string rather
            // than an exception.
            return principal == null ? null : new AccountProviderGroup { Id = principal.Guid.ToString(), Name = principal.Name };
        }
    }

    public class AccountProviderGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// XmlInclude lets the abstract entries of Settings.DomainSecurityProviders round-trip as
    /// DomainWindowsSecurityProviderDescription.
    /// </summary>
    [XmlInclude(typeof(DomainWindowsSecurityProviderDescription))]
    public abstract class DomainSecurityProviderDescription
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public abstract IDomainSecurityProvider CreateDomainSecurityProvider();
    }

    public interface IDomainSecurityProvider
    {
        /// <summary>
        /// Throws when the provider cannot be used.
        /// </summary>
        void Validate();
    }

    /// <summary>
    /// Security from a Windows domain.
    /// </summary>
    public class DomainWindowsSecurityProviderDescription : DomainSecurityProviderDescription, IDomainSecurityProvider
    {
        public string Domain { get; set; }

        public override IDomainSecurityProvider CreateDomainSecurityProvider()
        {
            // The description implements the provider interface itself, so no separate object is
            // created and Validate reads this instance's Domain.
            return this;
        }

        /// <summary>
        /// Throws when the domain cannot be contacted.
        /// </summary>
        public void Validate()
        {
            // Builds a context only to see whether construction succeeds, then disposes it at
            // once; an unknown domain makes the constructor throw, and that exception is the
            // validation result.
            new PrincipalContext(ContextType.Domain, Domain).Dispose();
        }
    }

    /// <summary>
    /// The sender of notification e-mails.
    /// </summary>
    public abstract class NotificationEmailConfig
    {
        /// <summary>
        /// The mailbox of a domain that sends the notifications.
        /// </summary>
        public const string NotificationPrefix = "notifications";

        /// <summary>
        /// The mailbox of a domain that takes the mail users send to their own stream.
        /// </summary>
        public const string MyPrefix = "my";

        public string DisplayName { get; set; }

        /// <summary>
        /// The From address of the site's e-mail.
        /// </summary>
        public abstract MailAddress GetSender();
    }

    public class StaticNotificationEmailConfig : NotificationEmailConfig
    {
        public string Email { get; set; }

        public override MailAddress GetSender()
        {
            // MailAddress throws when Email is null, empty or not a valid address, so a bad
            // setting surfaces when the first notification is sent.
            return new MailAddress(Email, DisplayName);
        }
    }

    public class DynamicDomainNotificationEmailConfig : NotificationEmailConfig
    {
        public string Domain { get; set; }

        public override MailAddress GetSender()
        {
            return new MailAddress(NotificationPrefix + "@" + Domain, DisplayName);
        }
    }

    public class DynamicPlussingNotificationEmailConfig : NotificationEmailConfig
    {
        public string Domain { get; set; }
        public string User { get; set; }

        public override MailAddress GetSender()
        {
            return new MailAddress(User + "@" + Domain, DisplayName);
        }
    }

    /// <summary>
    /// Storage that serves files of one kind (videos, documents).
    /// </summary>
    public abstract class CdnConfig
    {
        /// <summary>
        /// SettingsManager lower-cases this id when it stores a CDN, and the lower-cased id is the
        /// key in the database's CDN table.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Disabled { get; set; }
        public bool ForVideo { get; set; }
        public bool ForDocument { get; set; }

        /// <summary>
        /// A link that serves the private content for a while.
        /// </summary>
        public abstract string GetSignedUrlForPrivateContent(string contentKey);
    }

    public class AmazonCdn : CdnConfig
    {
        public string AwsAccessKey { get; set; }
        public string AwsSecretKey { get; set; }
        public string CloudFrontDomainName { get; set; }
        public string S3BucketName { get; set; }
        public string CloudFrontKeyPairId { get; set; }
        public string CloudFrontPrivateKey { get; set; }
        /// <summary>
        /// Amount and unit are kept as text and parsed only when a link is signed, so bad values
        /// fail at signing time rather than when they are saved.
        /// </summary>
        public string CloudFrontLinkExpirationAmount { get; set; }
        public string CloudFrontLinkExpirationUnit { get; set; }

        /// <summary>
        /// The CloudFront URL of the content, signed with a canned policy (RSA-SHA1 with the
        /// key pair's PEM private key) that ends after the configured time.
        /// </summary>
        public override string GetSignedUrlForPrivateContent(string contentKey)
        {
            // Unit names are matched in lower case after trailing s characters are trimmed, so
            // "Hours" becomes "hour"; an unknown unit throws KeyNotFoundException on lookup.
            var units = new Dictionary<string, TimeSpan> { { "second", TimeSpan.FromSeconds(1) }, { "minute", TimeSpan.FromMinutes(1) }, { "hour", TimeSpan.FromHours(1) }, { "day", TimeSpan.FromDays(1) } };
            // Lifetime is one unit times the amount: unit "minutes" with amount "15" gives 15
            // minutes, and a non-numeric amount throws FormatException.
            var lifetime = TimeSpan.FromTicks(units[CloudFrontLinkExpirationUnit.ToLowerInvariant().TrimEnd('s')].Ticks * long.Parse(CloudFrontLinkExpirationAmount));
            // Expires is whole Unix seconds, with the fraction dropped, which is the form the
            // canned policy's AWS:EpochTime condition and the Expires query value take.
            long expires = (long)(DateTime.UtcNow + lifetime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string resource = "https://" + CloudFrontDomainName + "/" + contentKey;
            // The policy text is what gets signed, and CloudFront rebuilds the same text from the
            // URL, Expires and the link's resource, so its wording and spacing must stay as they
            // are.
            string policy = "{\"Statement\":[{\"Resource\":\"" + resource + "\",\"Condition\":{\"DateLessThan\":{\"AWS:EpochTime\":" + expires + "}}}]}";
            // Group 1 records whether the PEM header says "RSA PRIVATE KEY" (PKCS#1), and group 2
            // is the base64 body up to the END line.
            var pem = System.Text.RegularExpressions.Regex.Match(CloudFrontPrivateKey, "-----BEGIN (RSA )?PRIVATE KEY-----([^-]*)-----END");
            var der = Convert.FromBase64String(pem.Groups[2].Value);
            // PKCS#1 bytes are decoded directly, and a PKCS#8 key first has its inner RSA key
            // taken from the PrivateKeyInfo wrapper.
            using (var key = Mono.Security.Cryptography.PKCS8.PrivateKeyInfo.DecodeRSA(pem.Groups[1].Success ? der : new Mono.Security.Cryptography.PKCS8.PrivateKeyInfo(der).PrivateKey))
            {
                var signature = Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(policy), System.Security.Cryptography.HashAlgorithmName.SHA1, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
                // CloudFront expects URL-safe base64 in the Signature parameter: '+' becomes '-',
                // '=' becomes '_' and '/' becomes '~'.
                return resource + "?Expires=" + expires + "&Signature=" + signature.Replace('+', '-').Replace('=', '_').Replace('/', '~') + "&Key-Pair-Id=" + CloudFrontKeyPairId;
            }
        }
    }
}
