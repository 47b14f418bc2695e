/*
 * Request body for posting a status, read from XML under a status root or from JSON, with matching
 * element and property names for nearly every member.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
	[XmlRoot("status")]
	public class StatusUpdateRequest
	{
		[XmlElement("textFormat")]
		[JsonProperty("textFormat")]
		public string TextFormat;

		[XmlElement("text")]
		[JsonProperty("text")]
		public string Text;

		[JsonProperty("html")]
		[XmlElement("html")]
		public string Html;

		[JsonProperty("title")]
		[XmlElement("title")]
		public string Title;

		[JsonProperty("link")]
		[XmlElement("link")]
		public string Link;

		[XmlElement("picture")]
		[JsonProperty("picture")]
		public string Picture;

		[XmlElement("client")]
		[JsonProperty("client")]
		public string Client;

		[XmlElement("location")]
		[JsonProperty("location")]
		public string Location;

		[XmlElement("type")]
		[JsonProperty("type")]
		public string Type;

		[JsonProperty("importance")]
		[XmlElement("importance")]
		public string Importance;

		/// <summary>
		/// Stays a string here, unlike the bool field of the same name in the task update request.
		/// </summary>
		[XmlElement("completed")]
		[JsonProperty("completed")]
		public string completed;

		[JsonProperty("due")]
		[XmlElement("due")]
		public string Due;

		/// <summary>
		/// In XML, each tag is its own tag element inside tags; JSON uses a plain array.
		/// </summary>
		[XmlArrayItem("tag", typeof(string))]
		[XmlArray("tags")]
		[JsonProperty("tags")]
		public string[] TagNames;

		/// <summary>
		/// In XML, the outer element is assignedTo and each item is named assignedTos; JSON uses
		/// assignedTo as a plain array.
		/// </summary>
		[JsonProperty("assignedTo")]
		[XmlArrayItem("assignedTos", typeof(string))]
		[XmlArray("assignedTo")]
		public string[] assignedTo;
		
		/// <summary>
		/// Plain bools, so an absent value reads as false in both formats.
		/// </summary>
		[JsonProperty("requireMentionAccess")]
		[XmlElement("requireMentionAccess")]
		public bool requireMentionAccess;
		
		[JsonProperty("grantMentionAccess")]
		[XmlElement("grantMentionAccess")]
		public bool grantMentionAccess;
		
		[JsonProperty("referencedAccount")]
		[XmlElement("referencedAccount")]
		public string ReferencedAccount;

		[XmlElement("sourceId")]
		[JsonProperty("sourceId")]
		public string SourceId;

		[JsonProperty("verb")]
		[XmlElement("verb")]
		public string Verb;

		[JsonProperty("directObjectUrl")]
		[XmlElement("directObjectUrl")]
		public string DirectObjectUrl { get; set; }

		/// <summary>
		/// The field SubjectUrl travels as entityUrl in both formats.
		/// </summary>
		[JsonProperty("entityUrl")]
		[XmlElement("entityUrl")]
		public string SubjectUrl;
	}
}
