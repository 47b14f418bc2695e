/*
 * Holds combined search results in four arrays, each given the same element or property name for
 * XML and for JSON output.
 */
using System.Data.SqlClient;
using System.Net.Mail;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services {
	[XmlRoot("result")]
	public class AllSearchResponse {
		[XmlArray("users")][XmlArrayItem("user")][JsonProperty("users")]
		public UserInfo[] Users;
		
		[XmlArray("pages")][XmlArrayItem("page")][JsonProperty("pages")]
		public PageInfo[] Pages;

		/// <summary>
		/// The Lists field is written out under the name tags, not lists.
		/// </summary>
		[XmlArray("tags")][XmlArrayItem("tag")][JsonProperty("tags")]
		public ListInfo[] Lists;

		[XmlArray("systems")][XmlArrayItem("system")][JsonProperty("systems")]
		public SystemInfo[] Systems;

		public AllSearchResponse() {
		}
	}
}
