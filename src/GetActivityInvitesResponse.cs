/*
 * Result that lists the invited users, each written as a user item inside a users element.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetActivityInvitesResponse
    {
        [JsonProperty("users")]
        [XmlArray("users"), XmlArrayItem("user")]
        public UserInfo[] Users;
    }
}
