/*
 * Defines the body that creates a question, which carries only the question text under a question
 * root, and an empty result type for the reply.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{   
    [XmlRoot(ElementName = "question")]
    public class CreateQuestionRequest
    {
        [Newtonsoft.Json.JsonPropertyAttribute("text")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "text")]
        public String Text;
    }
    
    [XmlRoot(ElementName = "result")]
    public class CreateQuestionResponse
    {
    }
}
