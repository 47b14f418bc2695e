/*
 * Request under root assignmentupdate with one accepted flag, in XML or JSON.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot("assignmentupdate")]
    public class UpdateActivityAssignmentRequest
    {
        [JsonProperty("accepted")]
        [XmlElement("accepted")]
        public bool Accepted;
    }
}
