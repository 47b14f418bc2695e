/*
 * Carries a site-wide settings update under the "settings" root. Most scalar values are nullable,
 * so a missing element stays null rather than becoming false or zero. Mail intake is split into
 * three nested groups: POP3, EWS and a shared folder. The notification sender address arrives as
 * NotificationEmailSettings, whose Convert turns its type string into a concrete
 * NotificationEmailConfig subtype.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("settings")]
    public class UpdateSettingsRequest
    {
        [JsonProperty("ssoUrl")]
        [XmlElement("ssoUrl")]
        public string SsoUrl;
        /// <summary>
        /// The field name is lowercase, but the attributes fix the serialized name, so renaming the
        /// field would not change the wire format.
        /// </summary>
        [XmlElement("wordFilter")]
        [JsonProperty("wordFilter")]
        public string wordFilter;
        [JsonProperty("siteUrl")]
        [XmlElement("siteUrl")]
        public string SiteUrl;
        [JsonProperty("enableClientAccess")]
        [XmlElement("enableClientAccess")]
        public bool? EnableClientAccess;
        [XmlElement("smtpUseCloudSettings")]
        [JsonProperty("smtpUseCloudSettings")]
        public bool? SmtpUseCloudSettings;
        [XmlElement("smtpHost")]
        [JsonProperty("smtpHost")]
        public string SmtpHost;
        /// <summary>
        /// Nullable like the other SMTP values, so an explicit 0 and an absent element (null) stay
        /// distinct.
        /// </summary>
        [JsonProperty("smtpPort")]
        [XmlElement("smtpPort")]
        public int? SmtpPort;
        [XmlElement("smtpEnableSsl")]
        [JsonProperty("smtpEnableSsl")]
        public bool? SmtpEnableSsl;
        [XmlElement("smtpUsername")]
        [JsonProperty("smtpUsername")]
        public string SmtpUsername;
        [XmlElement("smtpPassword")]
        [JsonProperty("smtpPassword")]
        public string SmtpPassword;
        [JsonProperty("pop3Settings")]
        [XmlElement("pop3Settings")]
        public Pop3Settings Pop3Settings;
        [XmlElement("ewsSettings")]
        [JsonProperty("ewsSettings")]
        public EwsSettings EwsSettings;
        [XmlElement("sfsSettings")]
        [JsonProperty("sfsSettings")]
        public SfsSettings SfsSettings;
        /// <summary>
        /// Both archive values are in seconds; for example, 3600 is one hour. Being nullable, each
        /// stays null when its element is absent.
        /// </summary>
        [JsonProperty("messageArchiveTaskFrequencyInSeconds")]
        [XmlElement("messageArchiveTaskFrequencyInSeconds")]
        public int? MessageArchiveTaskFrequencyInSeconds;
        [XmlElement("messageArchiveTaskMaxAgeInSeconds")]
        [JsonProperty("messageArchiveTaskMaxAgeInSeconds")]
        public int? MessageArchiveTaskMaxAgeInSeconds;
        /// <summary>
        /// Unlike its neighbors this value is a double, so fractional values such as 0.5 are
        /// accepted.
        /// </summary>
        [XmlElement("accountSyncPeriod")]
        [JsonProperty("accountSyncPeriod")]
        public double? AccountSyncPeriod;
        [XmlElement("forceSsl")]
        [JsonProperty("forceSsl")]
        public bool? ForceSsl;
        [JsonProperty("enableVideoEncoding")]
        [XmlElement("enableVideoEncoding")]
        public bool? EnableVideoEncoding;
        [JsonProperty("videoEncodingEngine")]
        [XmlElement("videoEncodingEngine")]
        public string VideoEncodingEngine;
        [JsonProperty("enableGpuEncoding")]
        [XmlElement("enableGpuEncoding")]
        public bool? EnableGpuEncoding;
        [XmlElement("defaultLanguage")]
        [JsonProperty("defaultLanguage")]
        public string DefaultLanguage;
        /// <summary>
        /// The array has XmlElement rather than XmlArray, so in XML each option is its own repeated
        /// "encodingOptions" element with no wrapper.
        /// </summary>
        [JsonProperty("encodingOptions")]
        [XmlElement("encodingOptions")]
        public string[] EncodingOptions;
        [JsonProperty("windowsAutoLoginIPRanges")]
        [XmlElement("windowsAutoLoginIPRanges")]
        public string WindowsAutoLoginIPRanges;
        [JsonProperty("userProfileUrl")]
        [XmlElement("userProfileUrl")]
        public string UserProfileUrl;
        [JsonProperty("hostSiteUrl")]
        [XmlElement("hostSiteUrl")]
        public string HostSiteUrl;
        /// <summary>
        /// A non-nullable int, unlike the other numbers here, so a request without this element
        /// deserializes to 0, not null.
        /// </summary>
        [XmlElement("logRetentionDays")]
        [JsonProperty("logRetentionDays")]
        public int LogRetentionDays;
        [XmlElement("notificationEmailConfig")]
        [JsonProperty("notificationEmailConfig")]
        public NotificationEmailSettings NotificationEmailConfig;
        [JsonProperty("lyncApplicationName")]
        [XmlElement("lyncApplicationName")]
        public string LyncApplicationName { get; set; }
    }

    /// <summary>
    /// Wire form of the notification sender address; Type decides which of the other fields Convert
    /// reads.
    /// </summary>
    public class NotificationEmailSettings
    {
        [XmlElement("type")]
        [JsonProperty("type")]
        public string Type;
        [JsonProperty("displayName")]
        [XmlElement("displayName")]
        public string DisplayName;
        [XmlElement("email")]
        [JsonProperty("email")]
        public string Email;
        [JsonProperty("domain")]
        [XmlElement("domain")]
        public string Domain;

        /// <summary>
        /// Maps Type to a config. "static" takes DisplayName and Email; "domain" takes DisplayName
        /// and Domain; "plussing" takes DisplayName and Domain and passes Email as User. The
        /// comparison is exact and case-sensitive, so "Static", an empty string or null all throw
        /// NotificationEmailConfigException, which names the rejected value.
        /// </summary>
        public NotificationEmailConfig Convert()
        {
            if (this.Type == "static")
                return new StaticNotificationEmailConfig() { DisplayName = this.DisplayName, Email = this.Email };
            else if (this.Type == "domain")
                return new DynamicDomainNotificationEmailConfig() { DisplayName = this.DisplayName, Domain = this.Domain };
            else if (this.Type == "plussing")
                return new DynamicPlussingNotificationEmailConfig() { DisplayName = this.DisplayName, Domain = this.Domain, User = this.Email };
            else
                throw new NotificationEmailConfigException(string.Format("Type '{0}' is unknown.  Expected 'static', 'domain', or 'plussing'", this.Type));
        }
    }

    /// <summary>
    /// POP3 mail intake settings; the poll frequency and SSL flag are nullable and stay null when
    /// absent.
    /// </summary>
    public class Pop3Settings
    {
        [XmlElement("pop3Host")]
        [JsonProperty("pop3Host")]
        public string Pop3Host;
        [JsonProperty("pop3Username")]
        [XmlElement("pop3Username")]
        public string Pop3Username;
        [JsonProperty("pop3Password")]
        [XmlElement("pop3Password")]
        public string Pop3Password;
        /// <summary>
        /// Across the three intake groups the field names end in TaskFrequency, while the
        /// serialized names end in PollFrequency: code uses the field name and payloads use the
        /// element name.
        /// </summary>
        [XmlElement("pop3PollFrequency")]
        [JsonProperty("pop3PollFrequency")]
        public int? Pop3TaskFrequency;
        [JsonProperty("pop3EnableSsl")]
        [XmlElement("pop3EnableSsl")]
        public bool? Pop3EnableSsl;
    }
    /// <summary>
    /// EWS mail intake settings; the endpoint URL, domain and credentials are strings, and the poll
    /// frequency is a nullable int.
    /// </summary>
    public class EwsSettings
    {
        [XmlElement("ewsUrl")]
        [JsonProperty("ewsUrl")]
        public string EwsUrl;
        [JsonProperty("ewsDomain")]
        [XmlElement("ewsDomain")]
        public string EwsDomain;
        [JsonProperty("ewsUsername")]
        [XmlElement("ewsUsername")]
        public string EwsUsername;
        [JsonProperty("ewsPassword")]
        [XmlElement("ewsPassword")]
        public string EwsPassword;
        [XmlElement("ewsPollFrequency")]
        [JsonProperty("ewsPollFrequency")]
        public int? EwsTaskFrequency;
    }
    /// <summary>
    /// Shared-folder intake settings: a folder path and a nullable poll frequency.
    /// </summary>
    public class SfsSettings
    {
        [XmlElement("sfsFolder")]
        [JsonProperty("sfsFolder")]
        public string SfsFolder;
        [XmlElement("sfsPollFrequency")]
        [JsonProperty("sfsPollFrequency")]
        public int? SfsTaskFrequency;
    }
}
