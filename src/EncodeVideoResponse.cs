/*
 * Empty result body; serializes to just a result root.
 */
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot(@"result")]
    public class EncodeVideoResponse
    {       
    }
}
