/*
 * Link details returned to the caller: a url, a title, a description and a list of thumbnail URLs.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Pulse.Services;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetLinkResponse
    {
        [JsonProperty("url")]
        [XmlElement("url")]
        public string Url;

        [JsonProperty("title")]
        [XmlElement("title")]
        public string Title;

        [JsonProperty("description")]
        [XmlElement("description")]
        public string Description;

        /// <summary>
        /// In XML the thumbnails sit inside one "thumbnails" wrapper as repeated "url" elements; in
        /// JSON they form a plain string array.
        /// </summary>
        [JsonProperty("thumbnails")]
        [XmlArray("thumbnails")]
        [XmlArrayItem("url", typeof(string))]
        public string[] Thumbnails;
    }
}
