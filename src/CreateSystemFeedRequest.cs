/*
 * Request to create a feed backed by a system source. The XML root "feed" extends
 * ModifyFeedRequest with a Source, which holds a source type string and a string-to-string
 * settings map.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    /// <summary>
    /// Request for creating a new feed.
    /// </summary>
    [XmlRoot("feed")]
    public class CreateSystemFeedRequest : ModifyFeedRequest
    {
        [JsonProperty("source")]
        [XmlElement("source")]
        public SystemFeedSource Source;
    }

    public class SystemFeedSource
    {
        [XmlElement("type")]
        [JsonProperty("type")]
        public string Type;

        /// <summary>
        /// Starts as an empty dictionary, so code building a source can add entries without
        /// creating the map first.
        /// </summary>
        [JsonProperty("settings")]
        [XmlElement("settings")]
        public SerializableDictionary<string, string> Settings = new SerializableDictionary<string, string>();
    }
}
