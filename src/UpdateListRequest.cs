/*
 * Request body with XML root "tag"; it adds nothing to ModifyStreamRequest, so every field it
 * carries comes from that base.
 */
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot("tag")]
    public class UpdateListRequest : ModifyStreamRequest
    {
    }
}
