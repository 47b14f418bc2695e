using System.Xml.Serialization;

namespace Pulse.Services
{
    /// <summary>
    /// Request for creating a new system.
    /// </summary>
    [XmlRoot("system")]
    public class CreateSystemRequest : ModifyStreamRequest
    {
    }
}
