/*
 * Empty response; without XmlRoot, XmlSerializer names the root after the class.
 */
using System.Xml.Serialization;

namespace Pulse.Services
{

    public class DeleteCdnResponse
    {
    }
}
