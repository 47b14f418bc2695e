/*
 * Search result listing matching users; in XML, each is a user element inside users.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
	[XmlRoot("result")]
	public class UserSearchResponse
	{
		[JsonProperty("users")]
		[XmlArray("users")]
		[XmlArrayItem("user", typeof(UserInfo))]
		public UserInfo[] Users;
	}
}
