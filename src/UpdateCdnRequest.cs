/*
 * Request under root cdn wrapping one CdnConfigSettings value as cdnConfig.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Pulse.Services
{

    [XmlRoot("cdn")]
    public class UpdateCdnRequest
    {

        [JsonProperty("cdnConfig")]
        [XmlElement("cdnConfig")]
        public CdnConfigSettings CdnConfig;
    }
}
