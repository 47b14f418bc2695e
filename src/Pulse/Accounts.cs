using System;

namespace Pulse
{
    /// <summary>
    /// A stream that can sign in or act: a user or a system. Each owns one feed.
    /// </summary>
    public abstract class Account : IHasFeed, IPulsePrincipal
    {
        public Guid Id { get; set; }
        public Guid FeedId { get; set; }
        public bool Disabled { get; set; }
        public abstract string DisplayName { get; }
    }

    public class UserAccount : Account
    {
        public override string DisplayName
        {
            get { return string.IsNullOrWhiteSpace(FirstName + LastName) ? EmailAddress : (FirstName + " " + LastName).Trim(); }
        }

        public Pulse.Services.UserSettings Settings { get; set; }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Title { get; set; }
        public string Location { get; set; }
        public string Department { get; set; }
        public string EmailAddress { get; set; }
        public string Phone { get; set; }
        public string Cell { get; set; }
    }

    public class SystemAccount : Account
    {
        public override string DisplayName
        {
            get { return Name; }
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsBrowsable { get; set; }
        public bool RequireSigning { get; set; }
        public Guid? DomainSecurityProviderId { get; set; }
    }

    public class Group : IPulsePrincipal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool SystemGroup { get; set; }
        public bool CanViewPublicContent { get; set; }
    }

    /// <summary>
    /// An invitation to register, redeemed with its code.
    /// </summary>
    public class Invite
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public DateTime? AcceptedUtc { get; set; }
        public Account Account { get; set; }
        internal Guid AccountId;
    }

    public class GroupSetting
    {
        public GroupSetting(Guid id, Guid groupId, string hostSiteUrl)
        {
            Id = id;
            GroupId = groupId;
            HostSiteUrl = hostSiteUrl;
        }

        public Guid Id { get; private set; }
        public Guid GroupId { get; private set; }
        public string HostSiteUrl { get; private set; }
    }

    /// <summary>
    /// An application registered to call the API on a user's behalf.
    /// </summary>
    public class ClientInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// The OAuth scopes (such as offline_access) the client may ask for.
        /// </summary>
        public string[] Scopes { get; set; }
    }

    public class AccessToken
    {
        public string Value { get; set; }

        /// <summary>
        /// Seconds until the token expires; null when it does not.
        /// </summary>
        public int? Expiration { get; set; }

        internal Guid AccountId;
        internal Guid ClientId;
        internal DateTime? ExpiresUtc;
    }
}
