/*
 * Reads and writes the site settings and the CDN table of one database. Every call holds the
 * database's SyncRoot lock, and every object passes through Database.Copy on its way in and out of
 * the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    public class SettingsManager
    {
        readonly Database _database;

        internal SettingsManager(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// A copy of the stored settings; Update stores it back.
        /// </summary>
        public Settings GetSettings()
        {
            lock (_database.SyncRoot)
            {
                return Database.Copy(_database.Settings);
            }
        }

        public void Update(Settings settings, FeedManager feeds)
        {
            lock (_database.SyncRoot)
            {
                _database.Settings = Database.Copy(settings);
            }
        }

        public IEnumerable<CdnConfig> GetCdnConfigs()
        {
            lock (_database.SyncRoot)
            {
                // ToList runs inside the lock, so every CDN is copied while the lock is held and
                // no caller enumerates the live table.
                return _database.Cdns.Values.Select(x => Database.Copy(x)).ToList();
            }
        }

        public void CreateCdn(CdnConfig cdnConfig)
        {
            lock (_database.SyncRoot)
            {
                store(cdnConfig);
            }
        }

        public void UpdateCdn(CdnConfig cdnConfig)
        {
            lock (_database.SyncRoot)
            {
                if (!_database.Cdns.ContainsKey(cdnConfig.Id))
                    throw new CdnConfigException("The CDN '" + cdnConfig.Id + "' does not exist.");
                store(cdnConfig);
            }
        }

        // CDN ids are kept as lower-case Guid strings.
        void store(CdnConfig cdnConfig)
        {
            var copy = Database.Copy(cdnConfig);
            // Lower-casing keeps keys in one form, so a Guid id saved in upper case is still found
            // by DeleteCdn, whose Guid.ToString gives lower-case text.
            copy.Id = copy.Id.ToLowerInvariant();
            // The indexer adds a new entry or replaces an existing one, so CreateCdn with an id
            // already present overwrites that entry.
            _database.Cdns[copy.Id] = copy;
        }

        public void DeleteCdn(Guid cdnId)
        {
            lock (_database.SyncRoot)
            {
                // Remove returns false for an absent id, so deleting a missing CDN does nothing
                // and does not throw.
                _database.Cdns.Remove(cdnId.ToString());
            }
        }
    }
}
