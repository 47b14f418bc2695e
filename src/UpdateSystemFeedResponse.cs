using System.Xml.Serialization;

namespace Pulse.Services
{
	/// <summary>
	/// Represents a response to a request to update a system feed.
	/// </summary>
	[XmlRoot("result")]
	public class UpdateSystemFeedResponse
	{
	}
}
