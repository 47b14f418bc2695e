/*
 * Profile update body with XML root "profile": string contact and job fields plus nested user
 * settings.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("profile")]
    public class UpdateProfileRequest
    {
        [JsonProperty("firstName")]
        [XmlElement("firstName")]
        public string FirstName;
        [XmlElement("lastName")]
        [JsonProperty("lastName")]
        public string LastName;
        [JsonProperty("emailAddress")]
        [XmlElement("emailAddress")]
        public string EmailAddress;
        [XmlElement("phone")]
        [JsonProperty("phone")]
        public string Phone;
        [XmlElement("cell")]
        [JsonProperty("cell")]
        public string Cell;
        [JsonProperty("location")]
        [XmlElement("location")]
        public string Location;
        [JsonProperty("department")]
        [XmlElement("department")]
        public string Department;
        [XmlElement("title")]
        [JsonProperty("title")]
        public string Title;
        /// <summary>
        /// Settings is a property while the other members are fields; XmlSerializer and Json.NET
        /// both serialize public fields and read/write properties, so all of them travel the same
        /// way.
        /// </summary>
        [XmlElement("settings")]
        [JsonProperty("settings")]
        public UserSettings Settings { get; set; }
    }
}
