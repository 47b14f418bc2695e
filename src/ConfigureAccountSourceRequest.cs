/*
 * Body for choosing an account source, with Active Directory connection settings nested under
 * activeDirectory, plus an empty result.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Pulse;
using Pulse.IO;
using Pulse.Services.Rest;

namespace Pulse.Services {
    [XmlRoot("account-source")]
    public class ConfigureAccountSourceRequest
    {
        [XmlElement("source")]
        [JsonProperty("source")]
        public string Source;

        /// <summary>
        /// Left null when not set, and XmlSerializer then writes no activeDirectory element.
        /// </summary>
        [XmlElement("activeDirectory")]
        [JsonProperty("activeDirectory")]
        public ActiveDirectorySettings ActiveDirectory;
    }

    [XmlRoot("result")]
    public class ConfigureAccountSourceResponse
    { }

    /// <summary>
    /// Has no XmlRoot of its own, so inside the request it appears as the activeDirectory element.
    /// </summary>
    public class ActiveDirectorySettings
    {
        [XmlElement("userName")]
        [JsonProperty("userName")]
        public string UserName;

        [XmlElement("password")]
        [JsonProperty("password")]
        public string Password;

        [XmlElement("domain")]
        [JsonProperty("domain")]
        public string Domain;
    }
}
