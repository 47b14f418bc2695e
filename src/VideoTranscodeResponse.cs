/*
 * Empty response type; XmlSerializer writes it as a bare "result" root element because it declares
 * no members.
 */
#region Using Clause




using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;

using System.ServiceModel.Channels;

using System.Xml.Serialization;

#endregion

namespace Pulse.Services
{
    [XmlRoot("result")]
    public class VideoTranscodeResponse
    {
        public VideoTranscodeResponse()
        {
        }
    }
}
