/*
 * Reply holding a single integer, serialized as "count"; the parameterless constructor leaves it
 * at 0.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetPendingActivitiesCountResponse
    {
        public GetPendingActivitiesCountResponse() { }
        public GetPendingActivitiesCountResponse(int count) { this.Count = count; }

        /// <summary>
        /// Count.
        /// </summary>
        [JsonProperty("count")]
        [XmlElement("count")]
        public int Count { get; set; }
    }
}
