/*
 * Describes a group in search results: its id, name, description, image and url, plus two flags,
 * one for a system group and one for synchronization.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    public class GroupInfo
    {
        public GroupInfo() { }
        /// <summary>
        /// The parameter order differs from the property order: image comes before url, and
        /// isSynchronized comes last, so check positional calls against this signature.
        /// </summary>
        public GroupInfo(string id, string name, string description, bool systemGroup, string image, string url, bool isSynchronized)
        {
            this.Id = id;
            this.Name = name;
            this.Description = description;
            this.SystemGroup = systemGroup;
            this.Image = image;
            this.Url = url;
            this.IsSynchronized = isSynchronized;
        }

        [JsonProperty("id")]
        [XmlElement("id")]
        public string Id { get; set; }
        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name { get; set; }
        [XmlElement("description")]
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// Both the key and the element use the all-lowercase "systemgroup", unlike the camelCase
        /// "isSynchronized" below.
        /// </summary>
        [JsonProperty("systemgroup")]
        [XmlElement("systemgroup")]
        public bool SystemGroup { get; set; }

        [JsonProperty("isSynchronized")]
        [XmlElement("isSynchronized")]
        public bool IsSynchronized { get; set; }
        [JsonProperty("url")]
        [XmlElement("url")]
        public string Url { get; set; }
        [JsonProperty("image")]
        [XmlElement("image")]
        public string Image { get; set; }
    }
}
