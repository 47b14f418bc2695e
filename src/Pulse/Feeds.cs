using System;

namespace Pulse
{
    /// <summary>
    /// A stream's timeline; every account, page, tag and system owns one.
    /// </summary>
    public class Feed
    {
        public Guid FeedId { get; set; }
        public Guid EntityTypeId { get; set; }
    }

    /// <summary>
    /// What a follower subscribes to; a feed's primary filter selects the whole feed.
    /// </summary>
    public interface IFeedFilter
    {
        Guid FeedFilterId { get; }
        Guid FeedId { get; }
    }

    public class FeedFilter : IFeedFilter
    {
        public Guid FeedFilterId { get; set; }
        public Guid FeedId { get; set; }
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
}
