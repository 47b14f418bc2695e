/*
 * Two certificate requests that share the certificate root. Only the first has content, a
 * selfSigned flag.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot("certificate")]
    public class SetCertificateRequest
    {
        [XmlElement("selfSigned")]
        [JsonProperty("selfSigned")]
        public bool SelfSigned;
    }

    [XmlRoot("certificate")]
    public class SetRootCertificateRequest
    {
    }
}
