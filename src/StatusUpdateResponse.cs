/*
 * Result of a status update: the returned id, a list of users under rejectedMentions, and two bool
 * flags, named alike in XML and JSON.
 */
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
	/// <summary>
	/// Represents the response coming back from a status update operation.
	/// </summary>
	[XmlRoot("result")]
	public class StatusUpdateResponse
	{
		/// <summary>
		/// XmlSerializer needs this parameterless constructor.
		/// </summary>
		public StatusUpdateResponse()
		{
		}

		public StatusUpdateResponse(string id)
		{
			Id = id;
		}

		[JsonProperty("id")]
		[XmlElement("id")]
		public string Id;

		/// <summary>
		/// In XML, each user is a rejectedMention element inside rejectedMentions.
		/// </summary>
		[JsonProperty("rejectedMentions")]
		[XmlArrayItem("rejectedMention")]
		[XmlArray("rejectedMentions")]
		public UserInfo[] RejectedMentions { get; set; }

		[XmlElement("canGrantMentionAccess")]
		[JsonProperty("canGrantMentionAccess")]
		public bool CanGrantMentionAccess { get; set; }

		[JsonProperty("customersOnUserFeed")]
		[XmlElement("customersOnUserFeed")]
		public bool CustomersOnUserFeed
		{
			get;
			set;
		}
	}
}
