/*
 * Empty result returned for a presence update, written as a result element.
 */
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class UpdatePresenceResponse
    {
    }
}
