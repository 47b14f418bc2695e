using System.Xml.Serialization;

namespace Pulse.Services
{
	/// <summary>
	/// Represents a request to update a page.
	/// </summary>
	[XmlRoot("page")]
	public class UpdatePageRequest : ModifyStreamRequest
	{
	}
}
