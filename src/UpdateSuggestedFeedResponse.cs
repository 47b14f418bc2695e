/*
 * Empty reply that uses the "suggestedFeed" root rather than "result".
 */
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot("suggestedFeed")]
    public class UpdateSuggestedFeedResponse
    {
    }
}
