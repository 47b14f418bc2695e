/*
 * Carries the body of a like request: whether the item is liked, plus client, location and source
 * id strings. Each field maps to the same element name in XML and property name in JSON.
 */
using Pulse.Data;
using Pulse.Services.Rest;

namespace Pulse.Services
{
    [System.Xml.Serialization.XmlRoot("like")]
    public class LikeRequest {
		[System.Xml.Serialization.XmlElement("isLiked")][Newtonsoft.Json.JsonPropertyAttribute("isLiked")]
        public bool IsLiked;
		[System.Xml.Serialization.XmlElement("client")][Newtonsoft.Json.JsonPropertyAttribute("client")]
        public string Client;
		[System.Xml.Serialization.XmlElement("location")][Newtonsoft.Json.JsonPropertyAttribute("location")]
        public string Location;
		[System.Xml.Serialization.XmlElement("sourceId")][Newtonsoft.Json.JsonPropertyAttribute("sourceId")]
        public string SourceId;
    }
}
