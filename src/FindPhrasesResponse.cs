/*
 * Result of a phrase search: an array of matching activities plus an optional subscription flag.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class FindPhrasesResponse
    {
        public FindPhrasesResponse() { }
        public FindPhrasesResponse(Activity[] activities) { this.Activities = activities; }
        public FindPhrasesResponse(Activity[] activities, bool isSubscribed) { this.Activities = activities; this.IsSubscribed = isSubscribed; }

        /// <summary>
        /// Activity.
        /// </summary>
        [XmlArray("activities")]
        [JsonProperty("activities")]
        [XmlArrayItem("activity", typeof(Activity))]
        public Activity[] Activities { get; set; }
        /// <summary>
        /// The flag is nullable, so the one-argument constructor leaves it null. Only the
        /// two-argument constructor assigns it.
        /// </summary>
        [JsonProperty("isSubscribed")]
        [XmlElement("isSubscribed")]
        public bool? IsSubscribed { get; set; }
    }
}
