/*
 * Defines the shapes used to change a feed or a stream and to describe who may access it.
 * ModifyFeedRequest is an abstract base holding a name, a description and security settings, and
 * it can only be used through a derived type. ModifyStreamRequest has those same three members and
 * adds settings for browsing, the URL, external access, e-mail, tags, the source and signing.
 * Security groups account access entries and group access entries, each a PrincipalAccessInfo with
 * an id, an external key and a role. GroupSearchResponse returns a list of GroupInfo items.
 */
using System;
using System.Xml.Serialization;
using Pulse.Services.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Xml;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "feed")]
    public abstract class ModifyFeedRequest
    {
        [Newtonsoft.Json.JsonPropertyAttribute("name")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "name")]
        public string Name;

        [Newtonsoft.Json.JsonPropertyAttribute("description")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "description")]
        public string Description;

        [JsonProperty("security")]
        [XmlElement("security")]
        public Security Security;

        protected ModifyFeedRequest()
        {
        }
    }

    [XmlRoot(ElementName = "stream")]
    public class ModifyStreamRequest
    {
        [Newtonsoft.Json.JsonPropertyAttribute("name")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "name")]
        public string Name;

        [Newtonsoft.Json.JsonPropertyAttribute("description")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "description")]
        public string Description;

        [JsonProperty("security")]
        [XmlElement("security")]
        public Security Security;

        /// <summary>
        /// Nullable, so a request can leave browsability unset instead of sending true or false.
        /// </summary>
        [JsonProperty("isBrowsable")]
        [XmlElement("isBrowsable")]
        public Boolean? IsBrowsable;

        [JsonProperty("url")]
        [XmlElement("url")]
        public string Url;

		[JsonProperty("externalAccessLevel")]
		[XmlElement("externalAccessLevel")]
		public string ExternalAccessLevel;

        [JsonProperty("externalKey")]
		[XmlElement("externalKey")]
		public string ExternalKey;

        [JsonProperty("emailAddress")]
        [XmlElement("emailAddress")]
        public string EmailAddress;

        [JsonProperty("parentTag")] 
        [XmlElement("parentTag")] 
        public string ParentTag;

        /// <summary>
        /// In XML, child tags are written as tag items inside a childTags element.
        /// </summary>
        [JsonProperty("childTags")] 
        [XmlArray("childTags"), XmlArrayItem("tag")] 
        public string[] ChildTags;

        [JsonProperty("source")]
        [XmlElement("source")]
        public SystemFeedSource FeedSource;

        [JsonProperty("domainSecurityProviderId")]
        [XmlElement("domainSecurityProviderId")]
        public string DomainSecurityProviderId;

	    /// <summary>
	    /// A plain bool, so a request that leaves it out deserializes as false.
	    /// </summary>
	    [JsonProperty("requireSigning")]
        [XmlElement("requireSigning")]
	    public bool RequireSigning;
    }

    public class PrincipalAccessInfo
    {
        [JsonProperty("id")]
        [XmlElement("id")]
        public string Id;

        [JsonProperty("externalKey")]
        [XmlElement("externalKey")]
        public string ExternalKey;

        [JsonProperty("role")]
        [XmlElement("role")]
        public string Role;
    }

    public class Security
    {        
        /// <summary>
        /// XmlElement on an array writes one accountAccess element per entry with no wrapping
        /// element, and groupAccess below works the same way; JSON writes a normal array.
        /// </summary>
        [JsonProperty("accountAccess")]
        [XmlElement("accountAccess")] 
        public PrincipalAccessInfo[] AccountAccess;

        [JsonProperty("groupAccess")]
        [XmlElement("groupAccess")]
        public PrincipalAccessInfo[] GroupAccess;

        [JsonProperty("externalKey")]
        [XmlElement("externalKey")]
        public string ExternalKey;
    }  


    /// <summary>
    /// In XML, each GroupInfo is written as a group item inside a groups element.
    /// </summary>
    [XmlRoot(ElementName = "result")]
    public class GroupSearchResponse
    {
        [JsonProperty("groups")]
        [XmlArray("groups")]
        [XmlArrayItem("group", typeof(GroupInfo))] 
        public GroupInfo[] Groups;
    }
    
}
