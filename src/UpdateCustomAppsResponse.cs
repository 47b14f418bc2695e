using System.Xml.Serialization;
using Pulse.Extensions.Security;
using Newtonsoft.Json;
using Pulse.Extensions.Scripting;

namespace Pulse.Services
{
    /// <summary>
    /// An empty result body for the update call.
    /// </summary>
    [XmlRoot(@"result")]
    public class UpdateCustomAppsResponse
    {
 
    }
}
