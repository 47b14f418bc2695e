/*
 * Error result body that nests an error element holding a message under the result root.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace Pulse.Services.Rest
{
    [XmlRoot("result")]
    public class ErrorResponse
    {
        [XmlElement("error")]
        [JsonProperty("error")]
        public ErrorDetails Error;
    }

    public class ErrorDetails
    {
        [XmlElement("message")]
        [JsonProperty("message")]
        public string Message;

        /// <summary>
        /// The parameterless constructor lets XmlSerializer create instances.
        /// </summary>
        public ErrorDetails()
        {
        }

        public ErrorDetails(string message)
        {
            Message = message;
        }
    }
}
