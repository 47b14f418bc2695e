/*
 * XML bodies for configuring the database and the message queue, plus their empty results.
 * WindowsCredentials is shared by both requests, while DatabaseCredentials applies only to the
 * database. None of the members carry JsonProperty, so JSON names fall back to member names such
 * as UserName, unlike the lowercase XML names.
 */
using System;
using System.Data.SqlClient;

using System.Xml.Serialization;

using Pulse.IO;

using Newtonsoft.Json;
namespace Pulse.Services
{
    [XmlRoot("database")]
    public class ConfigureDatabaseRequest
    {
        /// <summary>
        /// A plain bool has no null state, so an absent element reads as false.
        /// </summary>
        [XmlElement("useCurrentIdentity")]
        public bool UseCurrentIdentity;

        [XmlElement("databaseType")]
        public string DatabaseType;

        [XmlElement("serverName")]
        public string ServerName;

        [XmlElement("databaseName")]
        public string DatabaseName;

        [XmlElement("create")]
        public bool Create;

        /// <summary>
        /// Either credentials object may be null, and a null one writes no element.
        /// </summary>
        [XmlElement("windowsCredentials")]
        public WindowsCredentials WindowsCredentials;

        [XmlElement("databaseCredentials")]
        public DatabaseCredentials DatabaseCredentials;
    }

    [XmlRoot("queue")]
    public class ConfigureQueueRequest
    {
        [XmlElement("type")]
        public string Type;

        [XmlElement("server")]
        public string Server;

        [XmlElement("mirrored")]
        public bool Mirrored;

        /// <summary>
        /// The XML name here is lowercase username, while ActiveDirectorySettings uses userName.
        /// </summary>
        [XmlElement("username")]
        public string UserName;

        [XmlElement("password")]
        public string Password;

        [XmlElement("windowsCredentials")]
        public WindowsCredentials WindowsCredentials;
    }

    public class WindowsCredentials
    {
        [XmlElement("domain")]
        public string Domain;

        [XmlElement("username")]
        public string UserName;

        [XmlElement("password")]
        public string Password;
    }

    public class DatabaseCredentials
    {
        [XmlElement("username")]
        public string UserName;

        [XmlElement("password")]
        public string Password;
    }

    [XmlRoot("result")]
    public class ConfigureDatabaseResponse
    {
    }

    [XmlRoot("result")]
    public class ConfigureQueueResponse
    {
    }
}
