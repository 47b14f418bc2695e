/*
 * Request under root readLater with one boolean readLater element.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
        [XmlRoot("readLater")]
    public class ReadLaterRequest
    {
        [XmlElement("readLater")]
        [JsonProperty("readLater")]
        public bool ReadLater;
    }
}
