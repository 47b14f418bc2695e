/*
 * Defines the body sent to create an answer and the result returned for it, each readable as JSON
 * or XML under the names given. The request carries the answer text, a source id and two
 * mention-access flags. The response lists the users whose mentions were rejected and says whether
 * the caller may grant them access.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "result")]
    public class CreateAnswerResponse
    {
		[JsonProperty("rejectedMentions")]
		[XmlArray("rejectedMentions"), XmlArrayItem("rejectedMention")]
        public UserInfo[] RejectedMentions { get; set; }

		[JsonProperty("canGrantMentionAccess")]
		[XmlElement("canGrantMentionAccess")]
		public bool CanGrantMentionAccess { get; set; }
    }
    
    [XmlRoot(ElementName = "answer")]
    public class CreateAnswerRequest
    {
        [JsonProperty("text")]
        [XmlElement("text")]
        public String Text;

        [JsonProperty("requireMentionAccess")]
        [XmlElement("requireMentionAccess")]
        public bool requireMentionAccess;

	    [JsonProperty("grantMentionAccess")]
		[XmlElement("grantMentionAccess")]
		public bool grantMentionAccess;

		[JsonProperty("sourceId")]
		[XmlElement("sourceId")]        
        public string SourceId;
    }
}
