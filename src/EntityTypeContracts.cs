/*
 * Contracts for creating, updating, listing, fetching and deleting entity types. The create and
 * update requests have the same three fields and the same entityType root. The create, update and
 * delete results are empty result elements. EntityTypeInfo is the outgoing view that list and get
 * results carry, built from an EntityType by CreateFrom.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("entityType")]
    public class CreateEntityTypeRequest
    {
        [JsonProperty("name")]
        [XmlElement("name")]
        public string Name;
        [XmlElement("pluralName")]
        [JsonProperty("pluralName")]
        public string PluralName;
        [JsonProperty("code")]
        [XmlElement("code")]
        public string Code;
    }

    [XmlRoot("entityType")]
    public class UpdateEntityTypeRequest
    {
        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name;
        [XmlElement("pluralName")]
        [JsonProperty("pluralName")]
        public string PluralName;
        [XmlElement("code")]
        [JsonProperty("code")]
        public string Code;
    }
    
    [XmlRoot("result")]
    public class ListEntityTypesResponse
    {
        /// <summary>
        /// XML form is an items wrapper with one item element per entry.
        /// </summary>
        [JsonProperty("items")]
        [XmlArray("items")]
        [XmlArrayItem("item", typeof(EntityTypeInfo))]
        public EntityTypeInfo[] Items;
    }

    [XmlRoot("result")]
    public class GetEntityTypeResponse
    {
        [JsonProperty("item")]
        [XmlElement("item")]
        public EntityTypeInfo Item;
    }

    [XmlRoot("result")]
    public class CreateEntityTypeResponse
    {

    }

    [XmlRoot("result")]
    public class UpdateEntityTypeResponse
    {

    }

    [XmlRoot("result")]
    public class DeleteEntityTypeResponse
    {

    }

    /// <summary>
    /// Outgoing view of an entity type, with the id as a string and an IsSystem flag.
    /// </summary>
    public class EntityTypeInfo
    {
        [XmlElement("id")]
        [JsonProperty("id")]
        public string Id;
        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name;
        [XmlElement("pluralName")]
        [JsonProperty("pluralName")]
        public string PluralName;
        [XmlElement("code")]
        [JsonProperty("code")]
        public string Code;
        [XmlElement("isSystem")]
        [JsonProperty("isSystem")]
        public bool IsSystem;

        /// <summary>
        /// Returns null for a null input; otherwise copies the fields, turning Id into a string
        /// with ToString.
        /// </summary>
        public static EntityTypeInfo CreateFrom(EntityType entityType)
        {
            if (entityType == null)
            {
                return null;
            }

            return new EntityTypeInfo()
            {
                Id = entityType.Id.ToString(),
                Name = entityType.Name,
                PluralName = entityType.PluralName,
                Code = entityType.Code,
                IsSystem = entityType.IsSystem
            };
        }
    }
}
