/*
 * Result of a page search: a "result" root holding a "pages" array of PageInfo entries.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class FindPagesResponse
    {
        public FindPagesResponse() { }
        public FindPagesResponse(PageInfo[] pages) { this.Pages = pages; }
        [JsonProperty("pages")]
        [XmlArrayItem("page", typeof(PageInfo))]
        [XmlArray("pages")]
        public PageInfo[] Pages { get; set; }
    }

    public class PageInfo
    {
        /// <summary>
        /// Followers and Updates appear only in JSON, because XmlIgnore drops them from XML. They
        /// are nullable, and the four-argument constructor does not set them, so they stay null
        /// unless assigned directly.
        /// </summary>
        [JsonProperty("followers")]
        [XmlIgnore]
        public int? Followers;
        [JsonProperty("updates")]
        [XmlIgnore]
        public long? Updates;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; it leaves every member null.
        /// </summary>
        public PageInfo() { }
        public PageInfo(string url, string name, string description, string image)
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
