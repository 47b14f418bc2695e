/*
 * Empty result returned after a CDN update, written as a result element.
 */
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "result")]    
    public class UpdateCdnResponse
    {
        public UpdateCdnResponse()
        {
        }
    }
}
