/*
 * Reply carrying one string, serialized under the name "handle" in both XML and JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetHandleResponse
    {
        [JsonProperty("handle")]
        [XmlElement("handle")]
        public string Handle;
    }
}
