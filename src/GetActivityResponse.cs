/*
 * Reply for a single activity, tagged with the content type application/vnd.pulse.activity, that
 * pairs the activity with a summary of its stream.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Pulse.Services.Rest;

namespace Pulse.Services
{
    [XmlRoot("result")]
    [ContentType("application/vnd.pulse.activity")]
    public class GetActivityResponse
    {
        [XmlElement("stream")]
        [JsonProperty("stream")]
        public StreamSummary Stream;

        [JsonProperty("activity")]
        [XmlElement("activity")]
        public Activity Activity;

        public GetActivityResponse()
        {
        }

        /// <summary>
        /// Sets only Activity; Stream stays null until it is assigned separately.
        /// </summary>
        public GetActivityResponse(Activity activity)
        {
            this.Activity = activity;
        }
    }
}
