/*
 * Result listing users in XML as a users wrapper with user children.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetActivityAssignmentResponse
    {
        [XmlArray("users")]
        [XmlArrayItem("user", typeof(Pulse.Services.UserInfo))]
        [JsonProperty("users")]
        public UserInfo[] Users;
    }
}
