/*
 * Defines the request that creates a group, sent under a group root with a name, a description and
 * a flag for viewing public content, plus an empty result type for the response.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "group")]
    public class CreateGroupRequest
    {
        [XmlElement(ElementName = "name")]
        [JsonProperty("name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "description")]
        [JsonProperty("description")]
        public string Description { get; set; }

        [XmlElement(ElementName = "canViewPublicContent")]
        [JsonProperty("canViewPublicContent")]
        public bool CanViewPublicContent { get; set; }
    }

    [XmlRoot("result")]
    public class CreateGroupResponse
    {
    }
}
