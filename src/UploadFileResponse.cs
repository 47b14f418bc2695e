using System.Xml.Serialization;

namespace Pulse.Services
{
	/// <summary>
	/// Represents a response to a request to upload a file.
	/// </summary>
	[XmlRoot("result")]
	public class UploadFileResponse
	{
	}
}
