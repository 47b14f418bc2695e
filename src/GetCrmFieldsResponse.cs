/*
 * Result that lists CRM fields, each carrying only a name; in XML both the wrapper and each item
 * are named fields.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "result")]
    public class GetCrmFieldsResponse
    {
        [JsonProperty("fields")]
        [XmlArray("fields")]
        [XmlArrayItem("fields", typeof(CrmField))]
        public CrmField[] fields;
    }

    public class CrmField
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances while reading.
        /// </summary>
        public CrmField()
        {            
        }

        public CrmField(string name)
        {
            Name = name;
        } 

        [JsonProperty("name")]
        [XmlElement("name")]
        public string Name { get; set; }
    }
}
