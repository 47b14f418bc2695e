/*
 * Result that returns suggested questions as ActivitySummary items; the array constructor fills
 * them in directly, and the empty constructor serves the serializers.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Pulse.Services.Rest;

namespace Pulse.Services
{
    [XmlRoot("result")]    
    public class SuggestQuestionsResponse
    {
		public SuggestQuestionsResponse()
		{
		}

		public SuggestQuestionsResponse(ActivitySummary[] questions)
		{
			Questions = questions;
		}

		[JsonProperty("questions")]
		[XmlArray("questions"), XmlArrayItem("question", typeof(ActivitySummary))]
		public ActivitySummary[] Questions { get; set; }
    }
}
