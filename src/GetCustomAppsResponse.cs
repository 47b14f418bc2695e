/*
 * Result carrying custom apps as a single string, in XML or JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetCustomAppsResponse
    {
        [JsonProperty("customApps")]
        [XmlElement("customApps")]
        public string CustomApps;
    }
}
