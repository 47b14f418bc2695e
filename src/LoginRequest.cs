/*
 * Login request giving a login type and a set of named string fields.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("login")]
    public class LoginRequest
    {
        [JsonProperty("loginType")]
        public string LoginType;
        /// <summary>
        /// JSON only; XmlSerializer cannot serialize a Dictionary, so it is ignored for XML.
        /// </summary>
        [JsonProperty("fields")]
        [XmlIgnore]
        public Dictionary<string,string> Fields;
    }
}
