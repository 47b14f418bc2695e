/*
 * Empty result body; serializes to just a result root.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(@"result")]
    public class UpdateCustomAppsResponse
    {
 
    }
}
