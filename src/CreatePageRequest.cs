using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    /// <summary>
    /// Request for creating a new page.
    /// </summary>
    [XmlRoot("page")]
    public class CreatePageRequest : ModifyStreamRequest
    {
        /// <summary>
        /// Page type as a free string; no values are checked here.
        /// </summary>
        [XmlElement("type")]
        [JsonProperty("type")]
        public string Type;
    }
}
