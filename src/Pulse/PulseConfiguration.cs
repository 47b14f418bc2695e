using System.Web.Configuration;

namespace Pulse
{
    /// <summary>
    /// The site's connection strings, kept in memory: a restart starts unconfigured. Its other
    /// values come from the appSettings of web.config.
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

        /// <summary>
        /// A writable folder for the copies of images, videos and files that the site serves; the
        /// setting may name environment variables (%PULSE_RUN_DIR%).
        /// </summary>
        public string ImageCacheFolder
        {
            get { return System.Environment.ExpandEnvironmentVariables(WebConfigurationManager.AppSettings["ImageCacheFolder"]); }
        }

        /// <summary>
        /// How long, in seconds, clients may keep images.
        /// </summary>
        public int ImageMaxAge
        {
            get { return int.Parse(WebConfigurationManager.AppSettings["ImageMaxAge"] ?? "0"); }
        }

        /// <summary>
        /// The file of the registered client applications, relative to the site's folder.
        /// </summary>
        public string ClientsFile
        {
            get { return WebConfigurationManager.AppSettings["ClientsFile"]; }
        }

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
