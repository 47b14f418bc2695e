/*
 * Holds the invite request, which is a user profile plus an optional custom message, and an empty
 * result type returned when an invite is created.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "invite")]
    public class CreateInviteRequest
    {
        [JsonProperty("profile")]
        [XmlElement("profile")]
        public UserInfo Profile;

        [JsonProperty("customMessage")]
        [XmlElement("customMessage")]
        public string CustomMessage;
    }

    [XmlRoot("result")]
    public class CreateInviteResponse
    {
    }
}
