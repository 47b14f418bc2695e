using System;
using Pulse;

namespace Nordetra.Data
{
    public static class Retry
    {
        /// <summary>
        /// Runs the action as one unit against the current database: under its lock, so no other
        /// request sees or changes its rows in between. Exceptions pass through unchanged.
        /// </summary>
        public static void SnapshotTransaction(Action action)
        {
            lock (Backend.Current.Database.SyncRoot)
            {
                action();
            }
        }
    }

    /// <summary>
    /// A row that a cache was asked for is not there.
    /// </summary>
    public class ItemNotFoundException : Exception
    {
        public ItemNotFoundException(string message) : base(message) { }
    }

    public class DatabaseException : Exception
    {
        public DatabaseException(string message) : base(message) { }
        public DatabaseException(string message, Exception innerException) : base(message, innerException) { }
    }
}
