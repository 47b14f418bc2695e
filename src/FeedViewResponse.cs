/*
 * Defines the request that creates a feed view and empty results for creating and deleting one. It
 * also defines the result of reading a view back, which holds the feed itself, its member items
 * and whether the view is built in.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "view")]
    public class CreateFeedViewRequest
    {
        [JsonProperty("name")]
        [XmlElement("name")]
        public string Name;

        [JsonProperty("Id"), XmlElement("Id")]
        public string Id;

        [JsonProperty("isMember")]
        [XmlElement("isMember")]
        public bool IsMember;

		[JsonProperty("url")]
        [XmlElement("url")]
        public string Url;

		[JsonProperty("feeds")]
		[XmlArray("feeds"), XmlArrayItem("feed")]
		public string[] Feeds;
    }

    [XmlRoot("result")]
    public class CreateFeedViewResponse
    {
    }


    [XmlRoot("result")]
    public class DeleteFeedViewResponse
    {
    }
    
    [XmlRoot("result")]
    public class GetFeedViewResponse
    {
        [JsonProperty("feed")]
        [XmlElement("feed")]
        public StreamFeed Feed;

        /// <summary>
        /// In XML the array is wrapped in a member element and each item is also named member, so
        /// every item appears as a member element nested inside member.
        /// </summary>
        [JsonProperty("members")]
        [XmlArray("member"), XmlArrayItem("member")]
        public StreamItem[] Members;

		[JsonProperty("isBuiltin")]
		[XmlElement("isBuiltin")]
		public bool IsBuiltin;
    }
}
