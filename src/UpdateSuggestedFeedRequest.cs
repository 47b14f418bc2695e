/*
 * Request with the root "suggestedFeed" carrying a single Forced flag, which deserializes to false
 * when omitted.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("suggestedFeed")]
    public class UpdateSuggestedFeedRequest
    {
        [XmlElement("forced")]
        [JsonProperty("forced")]
        public bool Forced { get; set; }
    }
}
