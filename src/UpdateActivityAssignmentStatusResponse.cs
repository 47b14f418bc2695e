using Pulse.Extensions.Services;
using RestAttribute = Pulse.Extensions.Services.RestAttribute;
using Pulse.Extensions.Security;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Pulse.Services
{
    /// <summary>
    /// An empty result body.
    /// </summary>
    [XmlRoot(@"result")]
    public class UpdateActivityAssignmentStatusResponse
    {        
    }
}
