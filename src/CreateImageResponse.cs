/*
 * Empty reply to an image creation; serializing it yields only an XML "result" root with no
 * children.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class CreateImageResponse
    {
    }
}
