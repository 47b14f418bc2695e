/*
 * Result body listing suggested feeds, each with an id, a name, a group id and a forced flag.
 */
using System.Xml.Serialization;
using Pulse;
using Pulse.IO;

using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetSuggestedFeedsResponse
    {
        /// <summary>
        /// The wrapper and each item are both named suggestedfeeds, so the XML has suggestedfeeds
        /// elements nested inside a suggestedfeeds element.
        /// </summary>
        [XmlArray("suggestedfeeds")]
        [XmlArrayItem("suggestedfeeds", typeof(SuggestedFeedDescription))]
        [JsonProperty("suggestedfeeds")]
        public SuggestedFeedDescription[] SuggestedFeeds;
    }

    public class SuggestedFeedDescription
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build instances when reading.
        /// </summary>
        public SuggestedFeedDescription()
        { }

        /// <summary>
        /// Sets all four properties in one call.
        /// </summary>
        public SuggestedFeedDescription(string id, string name, string groupId, bool forced)
        {
            Id = id;
            Name = name;
            GroupId = groupId;
            Forced = forced;
        }

        [XmlElement("id")]
        [JsonProperty("id")]
        public string Id { get; set; }

        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name { get; set; }

        [XmlElement("groupid")]
        [JsonProperty("groupid")]
        public string GroupId { get; set; }

        [XmlElement("forced")]
        [JsonProperty("forced")]
        public bool Forced { get; set; }

   }
}
