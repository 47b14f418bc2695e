/*
 * Request that changes privacy by sending a Security object under a privacy root, plus an empty
 * result type.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "privacy")]
    public class UpdatePrivacyRequest
    {
        [JsonProperty("security")]
        [XmlElement("security")]
        public Security Security;
    }


    [XmlRoot(ElementName = "result")]
    public class UpdatePrivacyResponse
    {
    }
}
