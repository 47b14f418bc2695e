/*
 * Result body listing CDN configuration settings, with one cdnconfigsettings element per array
 * entry and no wrapper.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetCdnSettingsResponse
    {
        [XmlElement("cdnconfigsettings")]
        [JsonProperty("cdnconfigsettings")]
        public CdnConfigSettings[] CdnConfigsettings;
    }
}
