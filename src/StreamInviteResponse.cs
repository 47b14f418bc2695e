/*
 * Defines a stream invitation that names users, e-mail addresses and groups and adds a personal
 * message, plus an empty result type.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "invite")]
    public class StreamInviteRequest
    {
        /// <summary>
        /// XmlElement on each array writes one element per entry with no wrapper, so users appear
        /// as repeated users elements.
        /// </summary>
        [JsonProperty("users")]
        [XmlElement("users")]
        public String[] Users { get; set; }

        [JsonProperty("emails")]
        [XmlElement("emails")]
        public String[] Emails { get; set; }

        [JsonProperty("groups")]
        [XmlElement("groups")]
        public String[] Groups { get; set; }

        [JsonProperty("personalMessage")]
        [XmlElement("personalMessage")]
        public string PersonalMessage { get; set; }
    }

    [XmlRoot("result")]
    public class StreamInviteResponse
    {
    }
}
