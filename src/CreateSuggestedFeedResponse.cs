/*
 * Defines the body that creates a suggested feed: it names the feed, marks whether it is forced,
 * ties it to a group id and lists its feeds, which XML writes as feed items inside feeds. It also
 * defines an empty result type.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "SuggestedFeed")]
    public class CreateSuggestedFeedRequest
    {
        [JsonProperty("name")]
        [XmlElement("name")]
        public string Name;

        [JsonProperty("forced")]
        [XmlElement("forced")]
        public bool Forced { get; set; }

        /// <summary>
        /// Both JSON and XML use the capitalised name "Id" here, unlike the lowercase names around
        /// it.
        /// </summary>
        [JsonProperty("Id")]
        [XmlElement("Id")]
        public string Id;

        [JsonProperty("groupid")]
        [XmlElement("groupid")]
        public string GroupId;

        [JsonProperty("feeds")]
        [XmlArray("feeds")]
        [XmlArrayItem("feed")]
        public string[] Feeds;
    }

    [XmlRoot(ElementName = "result")]
    public class CreateSuggestedFeedResponse
    {
    }
}
