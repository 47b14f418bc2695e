using System;
using Pulse.Data;

namespace Pulse
{
    public class FileManager
    {
        readonly Database _database;

        internal FileManager(Database database)
        {
            _database = database;
        }

        public void Create(PulseFile file)
        {
            throw new NotImplementedException();
        }

        public PulseFile Get(Guid fileId, bool withData)
        {
            throw new NotImplementedException();
        }
    }
}
