using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
	/// <summary>
	/// Represents a request to update a task.
	/// </summary>
	[XmlRoot("status")]
	public class UpdateTaskActivityRequest
	{
		/// <summary>
		/// Gets or sets whether the task is completed.
		/// </summary>
		[XmlElement("completed")]
		[JsonProperty("completed")]
		public bool completed;
	}
}
