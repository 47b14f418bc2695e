using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse
{
    public class ReportManager
    {
        readonly Database _database;

        internal ReportManager(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// The users who know most of the tag.
        /// </summary>
        public IEnumerable<Expert> GetExpertsByTag(string tag)
        {
            throw new NotImplementedException();
        }
    }

    public class Expert
    {
        public UserAccount User { get; set; }
    }
}
