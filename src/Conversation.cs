/*
 * Holds one conversation for both XmlSerializer and Json.NET, with attributes choosing the element
 * and property names for each format. The last-posted time is kept in two forms. XML reads and
 * writes the raw _LastMessagePosted together with a presence flag. JSON sees only the nullable
 * LastMessagePosted, which is built from those two, so a value set through either path shows up in
 * the other.
 */
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot(@"conversation")]
    public class Conversation
    {
        [JsonProperty("id")]
        [XmlElement("id")]
        public string Id;
        [JsonProperty("page")]
        [XmlElement("page")]
        public Author Page;
        [XmlElement("url")]
        [JsonProperty("url")]
        public string Url;
        [XmlElement("to")]
        [JsonProperty("to")]
        public Author[] To;
        [XmlElement("lastMessagePosted")]
        [JsonIgnore]
        public DateTime _LastMessagePosted;
        [JsonIgnore]
        [XmlIgnore]
        public bool _LastMessagePostedIsSpecified;
        /// <summary>
        /// XmlSerializer treats the name+"Specified" pattern as the presence flag; this one reads
        /// and sets _LastMessagePostedIsSpecified.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool _LastMessagePostedSpecified
        {
            get { return _LastMessagePostedIsSpecified; }
            set { _LastMessagePostedIsSpecified = value; }
        }
        /// <summary>
        /// Returns null whenever the flag is clear, whatever the raw field holds. Assigning null
        /// stores DateTime.MinValue and clears the flag; any other value is stored and sets the
        /// flag.
        /// </summary>
        [XmlIgnore]
        [JsonProperty("lastMessagePosted")]
        public DateTime? LastMessagePosted
        {
            get
            {
                if (_LastMessagePostedIsSpecified)
                {
                    return _LastMessagePosted;
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    _LastMessagePosted = DateTime.MinValue;
                    _LastMessagePostedIsSpecified = false;
                }
                else
                {
                    _LastMessagePosted = (DateTime)value;
                    _LastMessagePostedIsSpecified = true;
                }
            }        
        }
        /// <summary>
        /// There is no XmlElement attribute here or on LastMessageSequence, so XmlSerializer writes
        /// both under their member names.
        /// </summary>
        [JsonProperty("lastMessageText")]
        public string LastMessageText;
        [JsonProperty("lastMessageSequence")]
        public long LastMessageSequence { get; set; }
        [XmlElement("readMessages")]
        [JsonProperty("readMessages")]
        public long ReadMessages;
        [JsonProperty("unreadMessages")]
        [XmlElement("unreadMessages")]
        public long UnreadMessages;
    }
}
