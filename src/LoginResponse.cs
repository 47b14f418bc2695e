/*
 * Result with one Success flag, written in XML as Success.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class LoginResponse
    {
        [JsonProperty("success")]
        public bool Success;
    }
}
