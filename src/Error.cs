/*
 * XML-only error body with a type and a message under an error root.
 */
using System;
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot("error")]
    public class Error
    {
        [XmlElement("type")]
        public string Type;

        [XmlElement("message")]
        public string Message;
    }
}
