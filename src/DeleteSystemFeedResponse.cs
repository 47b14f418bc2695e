using System.Xml.Serialization;

namespace Pulse.Services
{
    /// <summary>
    /// Response for deleting a system feed.
    /// </summary>
    [XmlRoot("result")]
    public class DeleteSystemFeedResponse
    {
    }
}
