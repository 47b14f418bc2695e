using System.Xml.Serialization;
using Pulse.Extensions.Security;

namespace Pulse.Services
{
    /// <summary>
    /// An empty result body.
    /// </summary>
    [XmlRoot("result")]
    public class SetCdnFileTypeResponse
    {
    }
}
