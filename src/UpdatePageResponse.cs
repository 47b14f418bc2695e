using System.Xml.Serialization;

namespace Pulse.Services
{
	/// <summary>
	/// Represents a response to a request to update a page.
	/// </summary>
	[XmlRoot("result")]
	public class UpdatePageResponse
	{
	}
}
