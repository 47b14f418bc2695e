/*
 * Builds one set of managers over a single Database and exposes it as a process-wide current
 * instance, created lazily on the first read of Current. Refresh replaces that instance, so code
 * that kept the old Backend or its managers keeps using the old database.
 */
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// The business layer over the configured database; rebuilt by Refresh when the connection
    /// strings change.
    /// </summary>
    public class Backend
    {
        static Backend _current;

        /// <summary>
        /// Every manager gets the same database object, which is null when no connection string is
        /// configured.
        /// </summary>
        Backend(Database database)
        {
            Database = database;
            Accounts = new AccountManager(database);
            Feeds = new FeedManager(database);
            Settings = new SettingsManager(database);
            Access = new AccessManager(database);
            Logs = new LogManager(database);
            Activities = new ActivityManager(database);
            Tasks = new TaskManager(database);
            Scheduler = new Scheduler(database);
            Files = new FileManager(database);
            Reports = new ReportManager(database);
        }

        public static Backend Current
        {
            get
            {
                // The first read builds the instance; after that Current returns the same one
                // until Refresh swaps it.
                if (_current == null)
                    Refresh();
                return _current;
            }
        }

        /// <summary>
        /// Opens the configured database, or none while no connection string is set.
        /// </summary>
        public static void Refresh()
        {
            var connectionString = PulseConfiguration.Current.ConnectionString;
            // A null connection string yields a Backend whose Database is null; DatabaseFactory is
            // called only otherwise.
            _current = new Backend(connectionString == null ? null : DatabaseFactory.Create(connectionString));
        }

        public Database Database { get; private set; }
        public AccountManager Accounts { get; private set; }
        public FeedManager Feeds { get; private set; }
        public SettingsManager Settings { get; private set; }
        public AccessManager Access { get; private set; }
        public LogManager Logs { get; private set; }
        public ActivityManager Activities { get; private set; }
        public TaskManager Tasks { get; private set; }
        public Scheduler Scheduler { get; private set; }
        public FileManager Files { get; private set; }
        public ReportManager Reports { get; private set; }
    }
}
