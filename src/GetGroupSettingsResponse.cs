/*
 * Result that wraps one GroupSettings object, written under the groupSettings name in both JSON
 * and XML.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetGroupSettingsResponse
    {
        [JsonProperty("groupSettings")]
        [XmlElement("groupSettings")]
        public GroupSettings GroupSettings;
    }
}
