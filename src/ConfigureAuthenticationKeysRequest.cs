/*
 * Request body holding a flag for whether to generate authentication keys, and a result that
 * carries the authentication key as a string.
 */
using System.Xml.Serialization;
using System.ServiceModel;

using System.Data.SqlClient;

using Pulse.IO;
using Pulse.Services.Rest;

using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("authentication-keys")]
    public class ConfigureAuthenticationKeysRequest
    {
        [XmlElement("generate")]
        [JsonProperty("generate")]
        public bool Generate;
    }

    [XmlRoot("result")]
    public class ConfigureAuthenticationKeysResponse
    {
        /// <summary>
        /// When this is null, XmlSerializer omits the element.
        /// </summary>
        [XmlElement("authenticationKey")]
        [JsonProperty("authenticationKey")]
        public string AuthenticationKey;
    }
}
