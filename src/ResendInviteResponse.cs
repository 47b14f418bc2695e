/*
 * Request to resend an invite, with an optional custom message and a resend flag under a
 * resendInvite root, plus an empty result type.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "resendInvite")]
    public class ResendInviteRequest
    {
        [JsonProperty("customMessage")]
        [XmlElement("customMessage")]
        public string CustomMessage;

        [JsonProperty("resend")]
        [XmlElement("resend")]
        public bool Resend;
    }

    [XmlRoot("result")]
    public class ResendInviteResponse
    {
    }
}
