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
            lock (_database.SyncRoot)
            {
                return _database.EntityTypes.Values.Select(x => Database.Copy(x)).ToList();
            }
        }

        public EntityType GetEntityType(Guid entityTypeId)
        {
            lock (_database.SyncRoot)
            {
                EntityType entityType;
                _database.EntityTypes.TryGetValue(entityTypeId, out entityType);
                return Database.Copy(entityType);
            }
        }

        public Guid CreateEntityType(string name, string pluralName, string code)
        {
            var entityType = new EntityType { Id = Guid.NewGuid(), Name = name, PluralName = pluralName, Code = code };
            UpdateEntityType(entityType);
            return entityType.Id;
        }

        public void UpdateEntityType(EntityType entityType)
        {
            lock (_database.SyncRoot)
            {
                _database.EntityTypes[entityType.Id] = Database.Copy(entityType);
            }
        }

        public void DeleteEntityType(EntityType entityType)
        {
            lock (_database.SyncRoot)
            {
                _database.EntityTypes.Remove(entityType.Id);
            }
        }

        public IEnumerable<FileSource> ListFileSources()
        {
            lock (_database.SyncRoot)
            {
                return _database.FileSources.Values.Select(x => Database.Copy(x)).ToList();
            }
        }

        public FileSource GetFileSource(Guid fileSourceId)
        {
            lock (_database.SyncRoot)
            {
                FileSource fileSource;
                _database.FileSources.TryGetValue(fileSourceId, out fileSource);
                return Database.Copy(fileSource);
            }
        }

        public Guid CreateFileSource(string name, string url, string entityTypes)
        {
            var fileSource = new FileSource { Id = Guid.NewGuid(), Name = name, Url = url, EntityTypes = entityTypes };
            UpdateFileSource(fileSource);
            return fileSource.Id;
        }

        public void UpdateFileSource(FileSource fileSource)
        {
            lock (_database.SyncRoot)
            {
                _database.FileSources[fileSource.Id] = Database.Copy(fileSource);
            }
        }

        public void DeleteFileSource(FileSource fileSource)
        {
            lock (_database.SyncRoot)
            {
                _database.FileSources.Remove(fileSource.Id);
            }
        }
    }
}
