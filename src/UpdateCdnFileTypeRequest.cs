/*
 * Request under root cdn carrying two string ids, videocdnid and documentcdnid.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot("cdn")]
    public class UpdateCdnFileTypeRequest
    {

        [JsonProperty("videocdnid")]
        [XmlElement("videocdnid")]
        public string VideoCdnId;
        [JsonProperty("documentcdnid")]
        [XmlElement("documentcdnid")]
        public string DocumentCdnId;
    }
}
