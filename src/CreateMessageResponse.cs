/*
 * Result body whose single id element carries a conversation Guid.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using System;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class CreateMessageResponse
    {
        [XmlElement("id")]
        [JsonProperty("id")]
        public Guid ConversationId;
    }
}
