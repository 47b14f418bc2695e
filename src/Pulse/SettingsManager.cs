using System;
using System.Collections.Generic;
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
            throw new NotImplementedException();
        }

        public void CreateCdn(CdnConfig cdnConfig)
        {
            throw new NotImplementedException();
        }

        public void UpdateCdn(CdnConfig cdnConfig)
        {
            throw new NotImplementedException();
        }

        public void DeleteCdn(Guid cdnId)
        {
            throw new NotImplementedException();
        }
    }
}
