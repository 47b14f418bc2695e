/*
 * Request that names one suggested feed to mark as read, with its XML root spelled suugestedfeed,
 * plus an empty result type.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "suugestedfeed")]
    public class MarkSuggestedFeedAsReadRequest
    {
		[JsonProperty("suggestedfeedid")]
		[XmlElement("suggestedfeedid")]
        public string SuggestedFeedId;
    }
    
    [XmlRoot(ElementName = "result")]
    public class MarkSuggestedFeedsAsReadResponse
    {
    }
}
