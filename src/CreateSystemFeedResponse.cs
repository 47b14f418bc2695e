using System.Xml.Serialization;

namespace Pulse.Services
{
    /// <summary>
    /// Response for creating a new system feed.
    /// </summary>
    [XmlRoot("result")]
    public class CreateSystemFeedResponse
    {
    }
}
