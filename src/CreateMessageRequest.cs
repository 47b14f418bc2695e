/*
 * Message-creation request for XML and JSON. ConversationId is nullable for JSON and is backed by
 * _ConversationId and a presence flag for XML.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(@"message")]
    public class CreateMessageRequest
    {
        /// <summary>
        /// In XML this serializes as a wrapper to element with one to child per recipient.
        /// </summary>
        [XmlArray(@"to")]
        [XmlArrayItem(@"to")]
        [JsonProperty(@"to")]
        public string[] To;
        [XmlElement(@"text")]
        [JsonProperty(@"text")]
        public string Text;
        /// <summary>
        /// An array tagged XmlElement is written as repeated attachments elements with no wrapper.
        /// </summary>
        [XmlElement("attachments")]
        [JsonProperty("attachments")]
        public string[] Attachments;
        /// <summary>
        /// Getter yields null while the flag is clear. Assigning null only clears the flag and
        /// leaves the last Guid in the field.
        /// </summary>
        [XmlIgnore]
        [JsonProperty("conversationId")]
        public Guid? ConversationId
        {
            get
            {
                if (this._ConversationIdIsSpecified)
                {
                    return this._ConversationId;
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    this._ConversationIdIsSpecified = false;
                }
                else
                {
                    this._ConversationIdIsSpecified = true;
                    this._ConversationId = (Guid)value;
                }
            }
        }
        Guid _conversationId;

        /// <summary>
        /// The XML path: assigning this, including during deserialization, also marks the id as
        /// present, so ConversationId returns it.
        /// </summary>
        [JsonIgnore]
        [XmlElement("conversationId")]
        public Guid _ConversationId { get { return _conversationId; } set { _conversationId = value; _ConversationIdIsSpecified = true; } }
        [JsonIgnore]
        [XmlIgnore]
        public bool _ConversationIdIsSpecified { get; set; }
        [XmlElement("via")]
        [JsonProperty("via")]
        public string Via { get; set; }
    }
}
