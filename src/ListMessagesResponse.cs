/*
 * One page of messages together with its conversation. In XML, messages sit in a messages wrapper
 * of message elements.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class ListMessagesResponse
    {
        [XmlElement("conversation")]
        [JsonProperty("conversation")]
        public Conversation Conversation;
        [JsonProperty("messages")]
        [XmlArrayItem("message")]
        [XmlArray("messages")]
        public DirectMessage[] Messages;
        /// <summary>
        /// Previous and Next are passed through as plain strings; nothing here builds or checks
        /// them.
        /// </summary>
        [XmlElement("previous")]
        [JsonProperty("previous")]
        public string Previous;
        [XmlElement("next")]
        [JsonProperty("next")]
        public string Next;
    }
}
