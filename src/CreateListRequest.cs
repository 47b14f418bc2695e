/*
 * Request body with XML root "tag"; it declares no members, so every field it carries comes from
 * ModifyStreamRequest.
 */
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot("tag")]
    public class CreateListRequest : ModifyStreamRequest
    {
    }
}
