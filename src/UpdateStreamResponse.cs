/*
 * Empty reply to a stream update, serialized as a bare "result" root.
 */
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class UpdateStreamResponse
    {
    }
}
