using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Feeds, their filters, and the entity types and file sources that describe them.
    /// </summary>
    public class FeedManager
    {
        readonly Database _database;

        internal FeedManager(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// The filter that the account's followers subscribe to: its whole feed.
        /// </summary>
        public IFeedFilter GetPrimaryAccountFeedFilter(Account account)
        {
            lock (_database.SyncRoot)
            {
                return Database.Copy(_database.FeedFilters.Values.FirstOrDefault(x => x.FeedId == account.FeedId));
            }
        }

        public IEnumerable<EntityType> ListEntityTypes()
        {
            throw new NotImplementedException();
        }

        public EntityType GetEntityType(Guid entityTypeId)
        {
            throw new NotImplementedException();
        }

        public Guid CreateEntityType(string name, string pluralName, string code)
        {
            throw new NotImplementedException();
        }

        public void UpdateEntityType(EntityType entityType)
        {
            throw new NotImplementedException();
        }

        public void DeleteEntityType(EntityType entityType)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<FileSource> ListFileSources()
        {
            throw new NotImplementedException();
        }

        public FileSource GetFileSource(Guid fileSourceId)
        {
            throw new NotImplementedException();
        }

        public Guid CreateFileSource(string name, string url, string entityTypes)
        {
            throw new NotImplementedException();
        }

        public void UpdateFileSource(FileSource fileSource)
        {
            throw new NotImplementedException();
        }

        public void DeleteFileSource(FileSource fileSource)
        {
            throw new NotImplementedException();
        }
    }
}
