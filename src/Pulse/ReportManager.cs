using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Figures drawn from the activities.
    /// </summary>
    public class ReportManager
    {
        readonly Database _database;

        internal ReportManager(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// The users who posted most under the tag, most first.
        /// </summary>
        public IEnumerable<Expert> GetExpertsByTag(string tag)
        {
            // ToList runs inside the lock, so the query finishes before other writers can change
            // the activities.
            lock (_database.SyncRoot)
            {
                var list = new FeedManager(_database).GetListByName(tag);
                // An unknown tag gives an empty result, not null.
                if (list == null)
                    return new Expert[0];
                var accounts = new AccountManager(_database);
                // Counts are per poster id, and posters that are not users are dropped after
                // sorting, so the order still holds. OrderByDescending is stable, so ties keep the
                // order of first appearance.
                return _database.Activities.Values.Where(x => list.Activities.Contains(x.Id)).GroupBy(x => x.PostedBy.Id).OrderByDescending(x => x.Count())
                                .Select(x => accounts.GetAccount(x.Key) as UserAccount).Where(x => x != null).Select(x => new Expert { User = x }).ToList();
            }
        }
    }

    public class Expert
    {
        public UserAccount User { get; set; }
    }
}
