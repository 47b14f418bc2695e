using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Pulse;

namespace Nordetra.Data
{
    public static class Retry
    {
        /// <summary>
        /// Runs the action as one unit against the current database: under its lock, so no other
        /// request sees or changes its rows in between. When the action throws, the rows are put
        /// back as they were before it, and the exception passes through unchanged.
        /// </summary>
        public static void SnapshotTransaction(Action action)
        {
            var database = Backend.Current.Database;
            lock (database.SyncRoot)
            {
                var restore = snapshot(database);
                try
                {
                    action();
                }
                catch
                {
                    restore();
                    throw;
                }
            }
        }

        /// <summary>
        /// Copies every row of the database; the returned action puts the copies back in place.
        /// </summary>
        static Action snapshot(Pulse.Data.Database database)
        {
            Action restore = () => { };
            foreach (var field in typeof(Pulse.Data.Database).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                var value = field.GetValue(database);
                if (!field.IsInitOnly)
                {
                    var saved = copy(value);
                    restore += () => field.SetValue(database, saved);
                }
                if (!field.IsInitOnly || !(value is IEnumerable))
                    continue;
                var dictionary = value as IDictionary;
                var rows = dictionary != null
                    ? dictionary.Keys.Cast<object>().Select(x => new[] { x, copy(dictionary[x]) }).ToList()
                    : ((IEnumerable)value).Cast<object>().Select(x => new[] { copy(x) }).ToList();
                var add = value.GetType().GetMethod("Add");
                restore += () =>
                {
                    value.GetType().GetMethod("Clear").Invoke(value, null);
                    rows.ForEach(x => add.Invoke(value, x));
                };
            }
            return restore;
        }

        /// <summary>
        /// A copy of a row and of the collections it holds, so that changes made in place later
        /// do not reach it.
        /// </summary>
        static object copy(object value)
        {
            if (value == null || value is string || value is Array || value.GetType().IsValueType)
                return value;
            if (value is IEnumerable)
                return Activator.CreateInstance(value.GetType(), value);
            var row = Pulse.Data.Database.Copy(value);
            for (var type = row.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    var member = field.GetValue(row);
                    if (member is IEnumerable && !(member is string) && !(member is Array))
                        field.SetValue(row, copy(member));
                }
            return row;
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
