using System;
using System.Collections.Generic;

namespace Pulse
{
    /// <summary>
    /// Finding pages and tags.
    /// </summary>
    public partial class FeedManager
    {
        public IEnumerable<PageSummary> FindPages(string phrase, Account account, out int total, int pageSize, int page, EntityListViewType view, EntityType entityType)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<PageSummary> FindSystemPages(string phrase, Account account, out int total, int pageSize, int page, EntityListViewType view, EntityType entityType)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<PageSummary> FindChildPagesForFeed(IFeed feed, string phrase, Account account, out int total, int pageSize, int page, EntityType entityType)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ListSummary> FindLists(string phrase, out int total)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<PageSummary> ListPagesWithPermission()
        {
            throw new NotImplementedException();
        }

        public PageFollowerStats GetPageFollowerStats(Guid pageId)
        {
            throw new NotImplementedException();
        }

        public PageSummary GetPageByUrl(string url)
        {
            throw new NotImplementedException();
        }
    }

    public class PageFollowerStats
    {
        public int TotalFollowers { get; set; }
        public int Updates { get; set; }
    }

    public enum EntityListViewType
    {
        None
    }
}
