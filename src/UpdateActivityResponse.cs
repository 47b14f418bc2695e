/*
 * Empty reply to an activity update, serialized as a bare "result" root.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class UpdateActivityResponse
    {
    }
}
