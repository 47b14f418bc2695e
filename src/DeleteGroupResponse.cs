/*
 * Empty result type for deleting a group, written as a result element.
 */
using System.Xml.Serialization;
using Pulse.Services.Rest;
using Newtonsoft.Json;
namespace Pulse.Services
{
    [XmlRoot("result")]    
    public class DeleteGroupResponse
    {
    }
}
