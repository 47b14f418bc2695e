/*
 * Search result that splits matches into a "users" array of UserInfo and a "groups" array of
 * GroupInfo; either array is null until assigned.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class PrincipalSearchResponse
    {
        [JsonProperty("users")]
        [XmlArrayItem("user", typeof(UserInfo))]
        [XmlArray("users")]
        public UserInfo[] Users;
        [JsonProperty("groups")]
        [XmlArrayItem("group", typeof(GroupInfo))]
        [XmlArray("groups")]
        public GroupInfo[] Groups;
    }
}
