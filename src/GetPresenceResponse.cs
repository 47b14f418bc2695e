/*
 * Result with one boolean telling whether someone is online.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(@"result")]
    public class GetPresenceResponse
    {        
        [XmlElement(@"isOnline")]
        [JsonProperty(@"isOnline")]
        public bool IsOnline;
    }
}
