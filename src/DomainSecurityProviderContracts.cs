/*
 * Carries the full set of domain security provider descriptions for configure requests and get
 * responses, with an empty result for configure.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Pulse;
using Pulse.IO;

namespace Pulse.Services {
    [XmlRoot("domain-security-providers")]
    public class ConfigureDomainSecurityProvidersRequest
    {
        /// <summary>
        /// Writes one providers element per array entry, with no wrapping list element.
        /// </summary>
        [XmlElement("providers")]
        [JsonProperty("providers")]
        public DomainSecurityProviderDescription[] Providers;
    }

    [XmlRoot("result")]
    public class ConfigureDomainSecurityProvidersResponse
    { }

    [XmlRoot("result")]
    public class GetDomainSecurityProvidersResponse
    {
        [XmlElement("providers")]
        [JsonProperty("providers")]
        public DomainSecurityProviderDescription[] Providers;
    }
}
