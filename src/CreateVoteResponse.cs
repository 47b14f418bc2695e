/*
 * Defines the vote request, which is a vote value held as a string plus the id of its source, and
 * an empty result type for the reply.
 */
using System.Xml.Serialization;
using System.Xml;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "vote")]
    public class CreateVoteRequest
    {
        [JsonProperty("vote")]
        [XmlElement("vote")]
        public string Vote;

        [JsonProperty("sourceId")]
        [XmlElement("sourceId")]
        public string SourceId;
    }

    [XmlRoot("result")]
    public class CreateVoteResponse
    {
    }
}
