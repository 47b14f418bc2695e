using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Finding pages and tags.
    /// </summary>
    public partial class FeedManager
    {
        /// <summary>
        /// True for a blank phrase or a text that holds it, whatever the case.
        /// </summary>
        internal static bool contains(string text, string phrase)
        {
            return string.IsNullOrWhiteSpace(phrase) || (text != null && text.IndexOf(phrase.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// The pages whose name or description holds the phrase, of the entity type (any when
        /// null), browsable or readable by the account, by name, one page of them.
        /// </summary>
        IEnumerable<PageSummary> findPages(Func<Feed, bool> where, string phrase, Account account, out int total, int pageSize, int page, EntityType entityType)
        {
            lock (_database.SyncRoot)
            {
                var pages = _database.Pages.Values.Where(x => where(_database.Feeds[x.FeedId]) && (contains(x.Name, phrase) || contains(x.Description, phrase)))
                                     .Where(x => entityType == null || _database.Feeds[x.FeedId].EntityTypeId == entityType.Id)
                                     .Where(x => x.IsBrowsable || (levelOf(x.FeedId, account) & AccessLevel.Read) != 0)
                                     .OrderBy(x => x.Name).ToList();
                total = pages.Count;
                return pages.Skip(page * pageSize).Take(pageSize).Select(x => (PageSummary)Database.Copy(x)).ToList();
            }
        }

        /// <summary>
        /// Pages of their own (not under a system).
        /// </summary>
        public IEnumerable<PageSummary> FindPages(string phrase, Account account, out int total, int pageSize, int page, EntityListViewType view, EntityType entityType)
        {
            return findPages(x => x.ParentFeedId == null, phrase, account, out total, pageSize, page, entityType);
        }

        /// <summary>
        /// Pages under systems.
        /// </summary>
        public IEnumerable<PageSummary> FindSystemPages(string phrase, Account account, out int total, int pageSize, int page, EntityListViewType view, EntityType entityType)
        {
            return findPages(x => x.ParentFeedId != null && _database.Feeds[x.ParentFeedId.Value].EntityTypeId == DatabaseConstants.EntityTypes.System,
                             phrase, account, out total, pageSize, page, entityType);
        }

        /// <summary>
        /// Pages under the feed.
        /// </summary>
        public IEnumerable<PageSummary> FindChildPagesForFeed(IFeed feed, string phrase, Account account, out int total, int pageSize, int page, EntityType entityType)
        {
            return findPages(x => x.ParentFeedId == feed.FeedId, phrase, account, out total, pageSize, page, entityType);
        }

        /// <summary>
        /// The tags whose name holds the phrase that the caller may view, by name.
        /// </summary>
        public IEnumerable<ListSummary> FindLists(string phrase, out int total)
        {
            lock (_database.SyncRoot)
            {
                var lists = _database.Lists.Values.Where(x => contains(x.Name, phrase) && (levelOf(x.FeedId, caller) & AccessLevel.View) != 0)
                                     .OrderBy(x => x.Name).Select(listCopy).ToList();
                total = lists.Count;
                return lists;
            }
        }

        /// <summary>
        /// The pages whose access list names the caller or one of its groups.
        /// </summary>
        public IEnumerable<PageSummary> ListPagesWithPermission()
        {
            lock (_database.SyncRoot)
            {
                return _database.Pages.Values.Where(x => accessList(x.FeedId).Any(y => y.Principal.Id == caller.Id || isMember(caller.Id, y.Principal.Id)))
                                .OrderBy(x => x.Name).Select(x => (PageSummary)Database.Copy(x)).ToList();
            }
        }

        /// <summary>
        /// How many follow the page, and how many activities it holds.
        /// </summary>
        public PageFollowerStats GetPageFollowerStats(Guid pageId)
        {
            lock (_database.SyncRoot)
            {
                var page = _database.Pages[pageId];
                var filter = GetPrimaryFeedFilter(page);
                return new PageFollowerStats
                {
                    TotalFollowers = _database.Subscriptions.Count(x => x.FeedFilterId == filter.FeedFilterId),
                    Updates = _database.Activities.Values.Count(x => x is TopLevelActivity && x.To.FeedId == page.FeedId)
                };
            }
        }

        public PageSummary GetPageByUrl(string url)
        {
            lock (_database.SyncRoot)
            {
                return Database.Copy(_database.Pages.Values.FirstOrDefault(x => x.Url != null && string.Equals(x.Url, url, StringComparison.OrdinalIgnoreCase)));
            }
        }
    }

    public class PageFollowerStats
    {
        public int TotalFollowers { get; set; }
        public long Updates { get; set; }
    }

    public enum EntityListViewType
    {
        None
    }
}
