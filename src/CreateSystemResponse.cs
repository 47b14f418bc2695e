using System.Xml.Serialization;

namespace Pulse.Services
{
    /// <summary>
    /// Response for creating a new system.
    /// </summary>
    [XmlRoot("result")]
    public class CreateSystemResponse
    {
    }
}
