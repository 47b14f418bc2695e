/*
 * Result listing authors; in XML this is a users wrapper holding user elements.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(@"result")]
    public class GetFollowedPresence
    {        
        [XmlArrayItem(@"user")]
        [JsonProperty(@"users")]
        [XmlArray(@"users")]
        public Author[] Users { get; set; }
    }
}
