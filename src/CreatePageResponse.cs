using System.Xml.Serialization;

namespace Pulse.Services
{
    /// <summary>
    /// Response for creating a new page.
    /// </summary>
    [XmlRoot("result")]
    public class CreatePageResponse
    {
    }
}
