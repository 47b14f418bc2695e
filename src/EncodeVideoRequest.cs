/*
 * Request body under root encode, naming an activity by string id and giving an integer processing
 * status.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("encode")]
    public class EncodeVideoRequest
    {
        [JsonProperty("activityId")]
        [XmlElement("activityId")]
        public string ActivityId { get; set; }
        [XmlElement("processingStatus")]
        [JsonProperty("processingStatus")]
        public int ProcessingStatus { get; set; }
    }
}
