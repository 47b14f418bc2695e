using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Pulse
{
    /// <summary>
    /// Anything that owns a feed: accounts, pages, tags, and the feeds themselves.
    /// </summary>
    public interface IHasFeed
    {
        Guid FeedId { get; }
    }

    /// <summary>
    /// A stream's timeline; every account, page, tag, system and custom entity owns one.
    /// </summary>
    public interface IFeed : IHasFeed
    {
        string Name { get; }
        string Url { get; }
        string ExternalKey { get; }
        Guid EntityTypeId { get; }
    }

    public class Feed : IFeed
    {
        public Guid FeedId { get; set; }
        public Guid EntityTypeId { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string ExternalKey { get; set; }

        /// <summary>
        /// The feed this one is a child of (a system's feeds, a child entity), if any.
        /// </summary>
        public Guid? ParentFeedId { get; set; }

        /// <summary>
        /// The account that made the feed; it holds full control of it.
        /// </summary>
        public Guid? OwnerId { get; set; }
    }

    /// <summary>
    /// What a follower subscribes to; a feed's primary filter selects the whole feed.
    /// </summary>
    public interface IFeedFilter
    {
        Guid FeedFilterId { get; }
        Guid FeedId { get; }
        string Name { get; }
        string Description { get; }
    }

    public class FeedFilter : IFeedFilter
    {
        public Guid FeedFilterId { get; set; }
        public Guid FeedId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public FeedType Type { get; set; }
        public FeedSource Source { get; set; }
    }

    public enum FeedType
    {
        Primary,
        GeneratedSaveForLater
    }

    public class PageSummary : IHasFeed
    {
        public Guid Id { get; set; }
        public Guid FeedId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsBrowsable { get; set; }
        public ExternalAccessLevel ExternalAccessLevel { get; set; }
    }

    /// <summary>
    /// A page (a group's stream), possibly standing for an object of an outside system.
    /// </summary>
    public class Page : PageSummary
    {
        public string EmailAddress { get; set; }
        public string Url { get; set; }
        public string ExternalKey { get; set; }
    }

    /// <summary>
    /// How far people outside the company may see a page; clients name the other levels.
    /// </summary>
    public enum ExternalAccessLevel
    {
        None,
        Read,
        Write
    }

    public class ListSummary : IHasFeed
    {
        public Guid Id { get; set; }
        public Guid FeedId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// A tag: the feeds and phrases it holds, and the activities tagged with it.
    /// </summary>
    public class ListDetail : ListSummary
    {
        public List<IFeedFilter> Feeds { get; set; }
        public List<string> Searches { get; set; }
        public List<Guid> Activities { get; set; }
        public Guid? ParentId { get; set; }
    }

    public class ListSummaryComparer : IEqualityComparer<ListSummary>
    {
        public bool Equals(ListSummary x, ListSummary y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(ListSummary obj)
        {
            return obj.Id.GetHashCode();
        }
    }

    public class SearchSubscription
    {
        public SearchSubscription(Guid id, string phrase)
        {
            Id = id;
            Phrase = phrase;
        }

        public Guid Id { get; private set; }
        public string Phrase { get; private set; }
    }

    public enum FeedViewType
    {
        User,
        Favorites,
        Suggested
    }

    public class FeedViewSummary
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A user's view over several feeds.
    /// </summary>
    public class FeedView : FeedViewSummary
    {
        public FeedView(Guid id, string name, FeedViewType type)
        {
            Id = id;
            Name = name;
            Type = type;
            Feeds = new List<IFeedFilter>();
        }

        public FeedViewType Type { get; set; }
        public List<IFeedFilter> Feeds { get; set; }
        internal Guid AccountId;
    }

    /// <summary>
    /// Feeds suggested to (or, when forced, put on) the members of a group.
    /// </summary>
    public class SuggestedFeed : FeedView
    {
        public SuggestedFeed(Guid id, string name, Guid groupId, bool forced)
            : base(id, name, FeedViewType.Suggested)
        {
            GroupId = groupId;
            Forced = forced;
        }

        public Guid GroupId { get; set; }
        public bool Forced { get; set; }
    }

    /// <summary>
    /// Which notifications a user has turned off.
    /// </summary>
    public class NotificationSetting
    {
        public NotificationSetting(Guid id, Guid containerId, bool disabled, bool answerDisabled, bool commentDisabled, bool likeDisabled, bool subscribeDisabled,
            bool postDisabled, bool mentionDisabled, bool askDisabled, bool inviteDisabled, bool dailyDigestDisabled, bool taskDisabled, bool directMessageDisabled)
        {
            Id = id;
            ContainerId = containerId;
            Disabled = disabled;
            AnswerDisabled = answerDisabled;
            CommentDisabled = commentDisabled;
            LikeDisabled = likeDisabled;
            SubscribeDisabled = subscribeDisabled;
            PostDisabled = postDisabled;
            MentionDisabled = mentionDisabled;
            AskDisabled = askDisabled;
            InviteDisabled = inviteDisabled;
            DailyDigestDisabled = dailyDigestDisabled;
            TaskDisabled = taskDisabled;
            DirectMessageDisabled = directMessageDisabled;
        }

        public Guid Id { get; private set; }
        public Guid ContainerId { get; private set; }
        public bool Disabled { get; private set; }
        public bool AnswerDisabled { get; private set; }
        public bool CommentDisabled { get; private set; }
        public bool LikeDisabled { get; private set; }
        public bool SubscribeDisabled { get; private set; }
        public bool PostDisabled { get; private set; }
        public bool MentionDisabled { get; private set; }
        public bool AskDisabled { get; private set; }
        public bool InviteDisabled { get; private set; }
        public bool DailyDigestDisabled { get; private set; }
        public bool TaskDisabled { get; private set; }
        public bool DirectMessageDisabled { get; private set; }
    }

    public class EntityType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string PluralName { get; set; }
        public string Code { get; set; }
        public bool IsSystem { get; set; }
    }

    public class FileSource
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string EntityTypes { get; set; }
    }

    /// <summary>
    /// An event of the site's trace (Diag), kept in the database so an administrator can look it up.
    /// </summary>
    public class LogEntry
    {
        public Guid Id { get; set; }
        public DateTime TimeUtc { get; set; }
        public int EventId { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Where a system feed's activities come from; polling it is the worker's.
    /// </summary>
    public abstract class FeedSource
    {
        protected FeedSource(FeedManager feeds)
        {
            Parameters = new NameValueCollection();
        }

        public Guid Id { get; set; }

        /// <summary>
        /// The settings the source was loaded with.
        /// </summary>
        public NameValueCollection Parameters { get; private set; }

        /// <summary>
        /// The settings the source cannot do without.
        /// </summary>
        protected abstract string[] RequiredSettings { get; }

        /// <summary>
        /// Where the source reads from: the value of its first required setting.
        /// </summary>
        public string Address
        {
            get { return Parameters[RequiredSettings[0]]; }
        }

        /// <summary>
        /// Keeps the settings; throws when one the source needs is missing.
        /// </summary>
        /// <param name="validate">Always false in the callers.</param>
        public virtual void Load(NameValueCollection settings, Settings siteSettings, bool validate)
        {
            foreach (string name in RequiredSettings.Where(x => string.IsNullOrWhiteSpace(settings[x])))
                throw new ValidationPulseException("The " + GetType().Name + " needs the setting '" + name + "'.");
            Parameters = new NameValueCollection(settings);
        }
    }

    /// <summary>
    /// An RSS or Atom feed.
    /// </summary>
    public class SyndicationFeedSource : FeedSource
    {
        public SyndicationFeedSource(FeedManager feeds) : base(feeds) { }

        protected override string[] RequiredSettings
        {
            get { return new[] { "url" }; }
        }
    }

    /// <summary>
    /// A saved view of a CRM organisation.
    /// </summary>
    public class CrmFeedSource : FeedSource
    {
        public CrmFeedSource(FeedManager feeds) : base(feeds) { }

        protected override string[] RequiredSettings
        {
            get { return new[] { "serverUrl", "organizationName", "viewName" }; }
        }
    }

    /// <summary>
    /// A POP3 mailbox.
    /// </summary>
    public class Pop3FeedSource : FeedSource
    {
        public Pop3FeedSource(FeedManager feeds) : base(feeds) { }

        protected override string[] RequiredSettings
        {
            get { return new[] { "host", "username", "password" }; }
        }
    }

    /// <summary>
    /// A mailbox of Exchange Web Services.
    /// </summary>
    public class EwsFeedSource : FeedSource
    {
        public EwsFeedSource(FeedManager feeds) : base(feeds) { }

        protected override string[] RequiredSettings
        {
            get { return new[] { "url", "username", "password" }; }
        }
    }
}
