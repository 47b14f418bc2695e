/*
 * Defines the XML and JSON body for an activation call, holding an automatic-activation flag, a
 * serial number and an activation code, plus a result type.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("activate")]
    public class ActivateRequest
    {
        [XmlElement("automaticActivation")]
        [JsonProperty("automaticActivation")]
        public bool Automatic;

        [XmlElement("serialNumber")]
        [JsonProperty("serialNumber")]
        public string SerialNumber;

        [XmlElement("activationCode")]
        [JsonProperty("activationCode")]
        public string ActivationCode;
    }

    /// <summary>
    /// Has no members, so it serializes to a bare result element.
    /// </summary>
    [XmlRoot("result")]
    public class ActivateResponse
    {
    }
}
