/*
 * Defines a group update made of a name, a description, an authentication provider, a sync period,
 * a member list, a public-content flag and nested group settings, plus an empty result.
 * GroupSettings holds only a host site URL, and GetGroupSettingsResponse returns the same type.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Pulse.Services.Rest;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "group")]
    public class UpdateGroupRequest
    {
        [JsonProperty("name")]
        [XmlElement("name")]
        public string Name;

        [JsonProperty("description")]
        [XmlElement("description")]
        public string Description;

        [JsonProperty("authenticationProviderId")]
        [XmlElement("authenticationProviderId")]
        public string AuthenticationProviderId;

        /// <summary>
        /// The sync period is typed as a string, so no numeric check happens during
        /// deserialization.
        /// </summary>
        [JsonProperty("syncPeriodInMinutes")]
        [XmlElement("syncPeriodInMinutes")]
        public string SyncPeriodInMinutes;

        [JsonProperty("users")]
        [XmlArray("users"), XmlArrayItem("user")]
        public string[] Users;

        /// <summary>
        /// A plain bool, so an update that leaves it out deserializes as false.
        /// </summary>
        [JsonProperty("canViewPublicContent")]
        [XmlElement("canViewPublicContent")]
        public bool CanViewPublicContent;

        [JsonProperty("groupSettings")]
        [XmlElement("groupSettings")]
        public GroupSettings GroupSettings;
    }

    public class GroupSettings
    {
        [JsonProperty("hostSiteUrl")]
        [XmlElement("hostSiteUrl")]
        public string HostSiteUrl;

        public GroupSettings()
        {
        }

        public GroupSettings(string hostSiteUrl)
            : this()
        {
            HostSiteUrl = hostSiteUrl;
        }
    }  
    

    [XmlRoot("result")]
    public class UpdateGroupResponse
    {
    }
}
