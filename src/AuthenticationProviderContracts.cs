/*
 * Request and response bodies for creating, updating, deleting, listing and fetching
 * authentication providers, all wrapping the shared AuthenticationProviderDescription type. The
 * create and update requests share the authentication-provider root and a single provider element.
 * Every response uses a result root, and the empty ones serialize to an empty result element.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Pulse;
using Pulse.IO;

namespace Pulse.Services {
    [XmlRoot("authentication-provider")]
    public class CreateAuthenticationProviderRequest
    {
        [XmlElement("provider")]
        [JsonProperty("provider")]
        public AuthenticationProviderDescription Provider;
    }

    [XmlRoot("result")]
    public class CreateAuthenticationProviderResponse
    { }

    [XmlRoot("authentication-provider")]
    public class UpdateAuthenticationProviderRequest
    {
        [XmlElement("provider")]
        [JsonProperty("provider")]
        public AuthenticationProviderDescription Provider;
    }

    [XmlRoot("result")]
    public class UpdateAuthenticationProviderResponse
    { }

    [XmlRoot("result")]
    public class DeleteAuthenticationProviderResponse
    { }

    [XmlRoot("result")]
    public class ListAuthenticationProvidersResponse
    {
        /// <summary>
        /// XmlElement on an array writes one providers element per entry with no wrapping list
        /// element, while JSON writes a providers array.
        /// </summary>
        [XmlElement("providers")]
        [JsonProperty("providers")]
        public AuthenticationProviderDescription[] Providers;
    }

    [XmlRoot("result")]
    public class GetAuthenticationProviderResponse
    {
        [XmlElement("provider")]
        [JsonProperty("provider")]
        public AuthenticationProviderDescription Provider;
    }
}
