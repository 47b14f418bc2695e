using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
	/// <summary>
	/// Represents a request to update a system feed.
	/// </summary>
	[XmlRoot("systemFeed")]
	public class UpdateSystemFeedRequest : ModifyFeedRequest
	{
		/// <summary>
		/// Gets or sets the source of the system feed.
		/// </summary>
		[JsonProperty("source")]
		[XmlElement("source")]
		public SystemFeedSource Source;
	}
}
