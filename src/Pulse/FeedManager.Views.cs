using System;
using System.Collections.Generic;

namespace Pulse
{
    /// <summary>
    /// Feed views, suggested feeds and system feeds with their sources.
    /// </summary>
    public partial class FeedManager
    {
        public IEnumerable<FeedViewSummary> ListFeedViews()
        {
            throw new NotImplementedException();
        }

        public void CreateFeedView(FeedView view)
        {
            throw new NotImplementedException();
        }

        public FeedView GetFeedView(Guid feedViewId)
        {
            throw new NotImplementedException();
        }

        public bool AccountHasFeedView(Guid accountId, Guid feedViewId)
        {
            throw new NotImplementedException();
        }

        public void UpdateFeedView(FeedView view)
        {
            throw new NotImplementedException();
        }

        public void DeleteFeedView(Guid feedViewId)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<SuggestedFeed> ListSuggestedFeeds(Guid? groupId)
        {
            throw new NotImplementedException();
        }

        public SuggestedFeed GetSuggestedFeed(Guid id)
        {
            throw new NotImplementedException();
        }

        public void CreateSuggestedFeed(SuggestedFeed suggestedFeed)
        {
            throw new NotImplementedException();
        }

        public void UpdateSuggestedFeeds(SuggestedFeed suggestedFeed)
        {
            throw new NotImplementedException();
        }

        public void ForceSuggestedFeed(SuggestedFeed suggestedFeed)
        {
            throw new NotImplementedException();
        }

        public void MarkSuggestedFeedAsRead(Guid id, Guid accountId)
        {
            throw new NotImplementedException();
        }

        public IFeed CreateSystemFeed(SystemAccount system, string name, string description, FeedSource source)
        {
            throw new NotImplementedException();
        }

        public void SetFeedSource(Guid feedFilterId, FeedSource source, Settings settings)
        {
            throw new NotImplementedException();
        }

        public string[] GetCrmFields(string userName, string password, string version, string domain, string organizationName, string viewName, string serverUrl)
        {
            throw new NotImplementedException();
        }
    }
}
