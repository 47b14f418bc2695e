/*
 * Result of a system search: a "result" root with a "systems" array, where each XML item is a
 * "system" element read as SystemInfo.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class FindSystemsResponse
    {
        public FindSystemsResponse() { }
        public FindSystemsResponse(SystemInfo[] systems) { this.Systems = systems; }

        /// <summary>
        /// System.
        /// </summary>
        [XmlArrayItem("system", typeof(SystemInfo))]
        [XmlArray("systems")]
        [JsonProperty("systems")]
        public SystemInfo[] Systems { get; set; }
    }
}
