/*
 * Defines a privacy check and shares the privacy root name between the request and the response.
 * The request lists user and group identifiers as strings. The response returns PrivacyStatus
 * entries, each a URL with an allowed flag, kept in separate lists for users and groups.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "privacy")]
    public class PrivacyCheckResponse
    {
        [JsonProperty("users")]
        [XmlArray("users")]
        [XmlArrayItem("user")]
        public PrivacyStatus[] Users { get; set; }

        [JsonProperty("groups")]
        [XmlArray("groups")]
        [XmlArrayItem("group")]
        public PrivacyStatus[] Groups { get; set; }
    }

    public class PrivacyStatus
    {
        public PrivacyStatus()
        {

        }

        public PrivacyStatus(string url, bool allowed)
        {
            Url = url;
            Allowed = allowed;
        }

        [JsonProperty("url")]
        [XmlElement("url")]
        public string Url { get; set; }

        [JsonProperty("allowed")]
        [XmlElement("allowed")]
        public bool Allowed { get; set; }
    }


    [XmlRoot(ElementName = "privacy")]
    public class PrivacyCheckRequest
    {
        /// <summary>
        /// Unlike the response, these arrays use XmlElement, so XML repeats one users element per
        /// entry with no wrapper.
        /// </summary>
        [JsonProperty("users")]
        [XmlElement("users")]
        public string[] Users { get; set; }

        [JsonProperty("groups")]
        [XmlElement("groups")]
        public string[] Groups { get; set; }
    }
}
