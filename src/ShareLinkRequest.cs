/*
 * Request body for sharing a link, read from XML under a link root or from JSON, with matching
 * camelCase names; all five fields are optional strings.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
	[XmlRoot("link")]
	public class ShareLinkRequest
	{
		[XmlElement("url")]
		[JsonProperty("url")]
		public string Url;

		[XmlElement("imageUrl")]
		[JsonProperty("imageUrl")]
		public string ImageUrl;

		[JsonProperty("text")]
		[XmlElement("text")]
		public string Text;

		[XmlElement("client")]
		[JsonProperty("client")]
		public string Client;

		[JsonProperty("location")]
		[XmlElement("location")]
		public string Location;
	}
}
