/*
 * Direct-message and attachment shapes for XML and JSON. A message carries its text, id, time,
 * author, sequence and attachment list.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Linq;

namespace Pulse.Services
{

    public class DirectMessageAttachment
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; the second one just fills both
        /// properties.
        /// </summary>
        public DirectMessageAttachment() { }
        public DirectMessageAttachment(string fileName, string url)
        {
            this.FileName = fileName;
            this.Url = url;
        }
        [XmlElement(@"fileName")]
        [JsonProperty(@"fileName")]
        public string FileName { get; set; }
        [JsonProperty(@"url")]
        [XmlElement(@"url")]
        public string Url { get; set; }
    }

    public class DirectMessage
    {
        [XmlElement(@"text")]
        [JsonProperty(@"text")]
        public string Text;
        [XmlElement(@"id")]
        [JsonProperty(@"id")]
        public Guid Id;
        [XmlElement(@"posted")]
        [JsonProperty(@"posted")]
        public DateTime Posted;

        [JsonProperty(@"from")]
        [XmlElement(@"from")]
        public Author From;
        /// <summary>
        /// JSON only; XmlIgnore keeps it out of XML output.
        /// </summary>
        [JsonProperty("conversationId")]
        [XmlIgnore]
        public Guid? ConversationId;
        /// <summary>
        /// In XML this becomes an attachments wrapper with one attachment element per item.
        /// </summary>
        [JsonProperty("attachments")]
        [XmlArray("attachments")]
        [XmlArrayItem("attachment")]
        public DirectMessageAttachment[] Attachments { get; set; }
        [XmlElement(@"sequence")]
        [JsonProperty(@"sequence")]
        public long Sequence { get; set; }
    }
}
