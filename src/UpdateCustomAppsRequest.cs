/*
 * Request that carries the custom apps as one string under a root named conversation.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
namespace Pulse.Services
{
    [XmlRoot(ElementName = "conversation")]
    public class UpdateCustomAppsRequest
    {
        
        [XmlElement("customApps")]
        [JsonProperty("customApps")]
        public string CustomApps { get; set; }
    }
}
