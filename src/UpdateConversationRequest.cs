/*
 * Conversation update with long sequence and hide values. Its empty response uses the root Result
 * with a capital R, unlike the lowercase result roots elsewhere.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("conversation")]
    public class UpdateConversationRequest
    {
        [JsonProperty("sequence")]
        [XmlElement("sequence")]
        public long Sequence { get; set; }
        [XmlElement("hide")]
        [JsonProperty("hide")]
        public long Hide { get; set; }
    }

    [XmlRoot(ElementName = "Result")]
    public class UpdateConversationResponse
    {
    }
}
