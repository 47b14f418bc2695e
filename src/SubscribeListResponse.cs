/*
 * Request that sets the subscription for one list or for several, plus an empty result type.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "subscribe")]
    public class SubscribeListRequest
    {
        /// <summary>
        /// The field is named for a list, but its wire name is tagName; ListNames below likewise
        /// maps to tags.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute("tagName")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "tagName")]
        public string ListName;

        [JsonProperty("tags")]
        [XmlArray("tags"), XmlArrayItem("tag", typeof(string))]
        public string[] ListNames;

        [Newtonsoft.Json.JsonPropertyAttribute("isSubscribed")]
        [XmlElement("isSubscribed")]
        public bool IsSubscribed;
    }

    [XmlRoot("result")]
    public class SubscribeListResponse
    {
    }
}
