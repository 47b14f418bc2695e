/*
 * Result bodies for fetching one external group or a list of them. The single result holds only an
 * id and a name, while list entries also carry the authentication provider id.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class GetExternGroupResponse
    {
        [XmlElement("id")]
        [JsonProperty("id")]
        public string Id { get; set; }

        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    [XmlRoot("result")]
    public class GetExternGroupsResponse
    {
        /// <summary>
        /// XML nests the entries as group elements inside one groups element, while JSON writes a
        /// plain groups array.
        /// </summary>
        [XmlArray("groups")]
        [XmlArrayItem("group", typeof(ExternGroup))]
        [JsonProperty("groups")]
        public ExternGroup[] Groups;
    }

    public class ExternGroup
    {
        [XmlElement("id")]
        [JsonProperty("id")]
        public string Id;

        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name;

        [XmlElement("authenticationProviderId")]
        [JsonProperty("authenticationProviderId")]
        public string AuthenticationProviderId;
    }
}
