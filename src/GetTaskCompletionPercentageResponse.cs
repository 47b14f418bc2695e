/*
 * Result with one integer completion percentage; nothing here limits its range.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{

    [XmlRoot(@"result")]
    public class GetTaskCompletionPercentageResponse
    {
        [JsonProperty("completionPercentage")]
        [XmlElement("completionPercentage")]
        public int CompletionPercentage;
    }
}
