/*
 * Describes a system by URL, name, description and image, using the same lowercase names in XML
 * and JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
	public class SystemInfo
	{
		/// <summary>
		/// XmlSerializer needs this parameterless constructor to create the object before filling
		/// its properties.
		/// </summary>
		public SystemInfo()
		{
		}

		public SystemInfo(string url, string name, string description, string image)
		{
			Url = url;
			Name = name;
			Description = description;
			Image = image;
		}

		[XmlElement("url")]
		[JsonProperty("url")]
		public string Url { get; set; }

		[XmlElement("name")]
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("description")]
		[XmlElement("description")]
		public string Description { get; set; }

		[JsonProperty("image")]
		[XmlElement("image")]
		public string Image { get; set; }
	}
}
