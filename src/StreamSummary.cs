/*
 * Identifies a stream by its URL alone; the URL constructor chains to the empty one, which the
 * serializers also use.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    public class StreamSummary
    {
        public StreamSummary()
        {

        }

        public StreamSummary(string url)
            : this()
        {
            Url = url;
        }

        [Newtonsoft.Json.JsonPropertyAttribute("url")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "url")]
        public string Url { get; set; }        
    }
}
