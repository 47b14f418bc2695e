namespace Pulse
{
    /// <summary>
    /// The site's connection strings, kept in memory: a restart starts unconfigured.
    /// </summary>
    public class PulseConfiguration
    {
        static readonly PulseConfiguration _current = new PulseConfiguration();

        public static PulseConfiguration Current
        {
            get { return _current; }
        }

        public string ConnectionString { get; private set; }
        public string QueueConnectionString { get; private set; }

        public void SetConnectionString(string connectionString)
        {
            Pulse.Data.Database.Open(connectionString);
            ConnectionString = connectionString;
        }

        public void SetQueueConnectionString(string connectionString)
        {
            QueueConnectionString = connectionString;
        }

        public Settings GetSettings()
        {
            return Backend.Current.Settings.GetSettings();
        }
    }
}
