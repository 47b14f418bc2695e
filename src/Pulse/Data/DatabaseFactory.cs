namespace Pulse.Data
{
    public static class DatabaseFactory
    {
        /// <summary>
        /// Opens the database, making it with its constant rows if it does not exist.
        /// </summary>
        public static Database Create(string connectionString)
        {
            return Database.Open(connectionString, true);
        }

        /// <summary>
        /// Makes the store of scheduled tasks; in memory it is part of the database, which must exist.
        /// </summary>
        public static void CreateScheduling(string connectionString)
        {
            Database.Open(connectionString);
        }
    }

    public static class MongoDatabase
    {
        /// <summary>
        /// A MongoDB database comes into being when it is first opened.
        /// </summary>
        public static void CreateDatabase(string url)
        {
            Database.Open(url, true);
        }
    }
}
