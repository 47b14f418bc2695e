using System;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// The records of files, such as linked files that point at an outside URL.
    /// </summary>
    public class FileManager
    {
        readonly Database _database;

        internal FileManager(Database database)
        {
            _database = database;
        }

        public void Create(PulseFile file)
        {
            lock (_database.SyncRoot)
            {
                _database.Files[file.Id] = Database.Copy(file);
            }
        }

        /// <summary>
        /// The file's record, or null; Forbidden unless the caller may read it (FeedManager.canReadFile).
        /// </summary>
        public PulseFile Get(Guid fileId, bool withData)
        {
            lock (_database.SyncRoot)
            {
                PulseFile file;
                _database.Files.TryGetValue(fileId, out file);
                if (file != null && !new FeedManager(_database).canReadFile(file))
                    throw new ForbiddenPulseException();
                return Database.Copy(file);
            }
        }
    }
}
