/*
 * Result of a list search: a "result" root holding an array of ListInfo entries, each with a url,
 * name, description and image.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class FindListsResponse
    {
        /// <summary>
        /// XmlSerializer needs a parameterless constructor to build the object; this one leaves
        /// Lists null.
        /// </summary>
        public FindListsResponse() { }
        public FindListsResponse(ListInfo[] lists) { this.Lists = lists; }
        /// <summary>
        /// JSON and XML both use the name "tags" for the array, and each XML item is a "tag"
        /// element.
        /// </summary>
        [JsonProperty("tags")]
        [XmlArrayItem("tag", typeof(ListInfo))]
        [XmlArray("tags")]
        public ListInfo[] Lists { get; set; }
    }

    public class ListInfo
    {
        public ListInfo() { }
        public ListInfo(string url, string name, string description, string image)
        {
            this.Url = url;
            this.Name = name;
            this.Description = description;
            this.Image = image;
        }
        [JsonProperty("url")]
        [XmlElement("url")]
        public string Url { get; set; }
        [JsonProperty("name")]
        [XmlElement("name")]
        public string Name { get; set; }
        [XmlElement("description")]
        [JsonProperty("description")]
        public string Description { get; set; }
        [XmlElement("image")]
        [JsonProperty("image")]
        public string Image { get; set; }
    }
}
