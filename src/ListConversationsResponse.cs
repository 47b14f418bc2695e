/*
 * Result listing conversations; in XML this is a conversations wrapper with conversation children.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class ListConversationsResponse
    {
        [XmlArray("conversations")]
        [XmlArrayItem("conversation")]
        [JsonProperty("conversations")]
        public Conversation[] Conversations;
    }
}
