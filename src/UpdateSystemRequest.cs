using System.Xml.Serialization;

namespace Pulse.Services
{
    /// <summary>
    /// Request for updating a system.
    /// </summary>
    [XmlRoot("system")]
    public class UpdateSystemRequest : ModifyStreamRequest
    {
    }
}
