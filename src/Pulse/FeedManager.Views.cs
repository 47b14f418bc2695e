using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Feed views, suggested feeds and system feeds with their sources.
    /// </summary>
    public partial class FeedManager
    {
        /// <summary>
        /// A copy of the view whose filters are the stored ones (null for a missing one).
        /// </summary>
        FeedView viewCopy(FeedView view)
        {
            var copy = Database.Copy(view);
            copy.Feeds = view.Feeds.Select(x => x == null || !_database.FeedFilters.ContainsKey(x.FeedFilterId) ? null : (IFeedFilter)Database.Copy(_database.FeedFilters[x.FeedFilterId])).ToList();
            return copy;
        }

        /// <summary>
        /// The caller's own views, Favorites among them.
        /// </summary>
        public IEnumerable<FeedViewSummary> ListFeedViews()
        {
            lock (_database.SyncRoot)
            {
                return _database.FeedViews.Values.Where(x => x.AccountId == caller.Id && x.Type != FeedViewType.Suggested)
                                .Select(x => new FeedViewSummary { Id = x.Id, Name = x.Name }).ToList();
            }
        }

        /// <summary>
        /// Stores a new view of the caller's.
        /// </summary>
        public void CreateFeedView(FeedView view)
        {
            lock (_database.SyncRoot)
            {
                var stored = Database.Copy(view);
                stored.AccountId = caller.Id;
                stored.Feeds = view.Feeds.ToList();
                _database.FeedViews[stored.Id] = stored;
            }
        }

        public FeedView GetFeedView(Guid feedViewId)
        {
            lock (_database.SyncRoot)
            {
                FeedView view;
                return _database.FeedViews.TryGetValue(feedViewId, out view) ? viewCopy(view) : null;
            }
        }

        public bool AccountHasFeedView(Guid accountId, Guid feedViewId)
        {
            lock (_database.SyncRoot)
            {
                FeedView view;
                return _database.FeedViews.TryGetValue(feedViewId, out view) && view.AccountId == accountId;
            }
        }

        /// <summary>
        /// Saves the view's name and filters.
        /// </summary>
        public void UpdateFeedView(FeedView view)
        {
            lock (_database.SyncRoot)
            {
                var stored = _database.FeedViews[view.Id];
                stored.Name = view.Name;
                stored.Feeds = view.Feeds.ToList();
                var suggested = view as SuggestedFeed;
                if (suggested != null)
                {
                    ((SuggestedFeed)stored).GroupId = suggested.GroupId;
                    ((SuggestedFeed)stored).Forced = suggested.Forced;
                }
            }
        }

        /// <summary>
        /// Deletes a view or a suggested feed.
        /// </summary>
        public void DeleteFeedView(Guid feedViewId)
        {
            lock (_database.SyncRoot)
            {
                _database.FeedViews.Remove(feedViewId);
                _database.SuggestedFeedsRead.RemoveWhere(x => x.Item1 == feedViewId);
            }
        }

        /// <summary>
        /// The suggested feeds of the group, or all of them.
        /// </summary>
        public IEnumerable<SuggestedFeed> ListSuggestedFeeds(Guid? groupId)
        {
            lock (_database.SyncRoot)
            {
                return _database.FeedViews.Values.OfType<SuggestedFeed>().Where(x => groupId == null || x.GroupId == groupId).Select(x => (SuggestedFeed)viewCopy(x)).ToList();
            }
        }

        public SuggestedFeed GetSuggestedFeed(Guid id)
        {
            return GetFeedView(id) as SuggestedFeed;
        }

        public void CreateSuggestedFeed(SuggestedFeed suggestedFeed)
        {
            lock (_database.SyncRoot)
            {
                if (!_database.Groups.ContainsKey(suggestedFeed.GroupId))
                    throw new ValidationPulseException("The group does not exist.");
                var stored = Database.Copy(suggestedFeed);
                stored.Feeds = suggestedFeed.Feeds.ToList();
                _database.FeedViews[stored.Id] = stored;
            }
        }

        public void UpdateSuggestedFeeds(SuggestedFeed suggestedFeed)
        {
            UpdateFeedView(suggestedFeed);
        }

        /// <summary>
        /// Makes every member of the group follow the suggested feeds.
        /// </summary>
        public void ForceSuggestedFeed(SuggestedFeed suggestedFeed)
        {
            lock (_database.SyncRoot)
            {
                foreach (var member in _database.Members[suggestedFeed.GroupId])
                {
                    foreach (var filter in suggestedFeed.Feeds.Where(x => x != null))
                    {
                        if (!_database.Subscriptions.Any(x => x.AccountId == member && x.FeedFilterId == filter.FeedFilterId))
                            subscribe(member, filter.FeedFilterId);
                    }
                }
            }
        }

        /// <summary>
        /// Records that the account has seen the suggested feed.
        /// </summary>
        public void MarkSuggestedFeedAsRead(Guid id, Guid accountId)
        {
            lock (_database.SyncRoot)
            {
                if (GetSuggestedFeed(id) == null)
                    throw new NotFoundPulseException("The suggested feed does not exist.");
                _database.SuggestedFeedsRead.Add(Tuple.Create(id, accountId));
            }
        }

        /// <summary>
        /// A feed of the system's, fed by the source: a custom page under the system, owned and
        /// followed by the caller.
        /// </summary>
        public IFeed CreateSystemFeed(SystemAccount system, string name, string description, FeedSource source)
        {
            lock (_database.SyncRoot)
            {
                demand(system.FeedId, AccessLevel.Change);
                var page = CreatePage(name, description, null, true, source.Address, true, ExternalAccessLevel.None, null, system.FeedId,
                                      _database.EntityTypes[DatabaseConstants.EntityTypes.Custom], null, true, null);
                _database.FeedFilters.Values.First(x => x.FeedId == page.FeedId).Source = source;
                return GetFeed(page.FeedId, null);
            }
        }

        /// <summary>
        /// Attaches the source to the filter, replacing the one it had.
        /// </summary>
        public void SetFeedSource(Guid feedFilterId, FeedSource source, Settings settings)
        {
            lock (_database.SyncRoot)
            {
                var filter = _database.FeedFilters[feedFilterId];
                demand(filter.FeedId, AccessLevel.Change);
                filter.Source = source;
                var page = _database.Pages.Values.FirstOrDefault(x => x.FeedId == filter.FeedId);
                if (page != null)
                    page.Url = source.Address;
            }
        }

        /// <summary>
        /// The columns of a saved view of a CRM organisation, asked of its web API as the user.
        /// </summary>
        public string[] GetCrmFields(string userName, string password, string version, string domain, string organizationName, string viewName, string serverUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(serverUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(organizationName) + "/api/data/v" + version +
                "/savedqueries?$select=layoutxml&$filter=name%20eq%20'" + Uri.EscapeDataString(viewName.Replace("'", "''")) + "'");
            request.Credentials = new NetworkCredential(userName, password, domain);
            request.Accept = "application/json";
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var view = JObject.Parse(reader.ReadToEnd())["value"].FirstOrDefault();
                if (view == null)
                    throw new NotFoundPulseException("The CRM view '" + viewName + "' does not exist.");
                return XDocument.Parse((string)view["layoutxml"]).Descendants("cell").Select(x => (string)x.Attribute("name")).ToArray();
            }
        }
    }
}
