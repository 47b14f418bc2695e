/*
 * Request with the XML root "metadata" carrying a URL and its accompanying text, both as plain
 * strings.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("metadata")]
    public class GetLinkRequest
    {
        [JsonProperty("url")]
        [XmlElement("url")]
        public string Url;

        [JsonProperty("text")]
        [XmlElement("text")]
        public string Text;
    }
}
