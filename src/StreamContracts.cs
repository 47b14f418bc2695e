/*
 * Data shapes for listing streams and reading recent activities. A stream list result holds
 * StreamItem entries with their feeds. An activities request takes before and after strings and is
 * answered with a stream summary, an activity set and paging values. Both list results share the
 * result root and carry a ContentType attribute naming a vendor media type, and LikeResponse is an
 * empty result.
 */
using System;

using System.Xml.Serialization;
using Pulse.Services.Rest;

using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("stream")]
    public class StreamItem
    {
        [XmlElement("url")]
        [JsonProperty("url")]
        public string Url;

        [XmlElement("image")]
        [JsonProperty("image")]
        public string Image;

        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name;

        [XmlElement("description")]
        [JsonProperty("description")]
        public string Description;

        [XmlElement("type")]
        [JsonProperty("type")]
        public string Type;

        /// <summary>
        /// XML nests feed elements inside one feeds element, while JSON writes a plain feeds array.
        /// </summary>
        [XmlArray("feeds")]
        [XmlArrayItem("feed")]
        [JsonProperty("feeds")]
        public FeedInfo[] Feeds;

        [XmlElement("enableNotification")]
        [JsonProperty("enableNotification")]
        public bool EnableNotification;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor when reading.
        /// </summary>
        public StreamItem()
        {
        }

        public StreamItem(string url, string image, string name, string description, string type, bool enableNotification, FeedInfo[] feeds)
        {
            Url = url;
            Image = image;
            Name = name;
            Description = description;
            Type = type;
            EnableNotification = enableNotification;
            Feeds = feeds;
        }
    }

    [ContentType("application/vnd.pulse.stream-list")]
    [XmlRoot("result")]
    public class GetStreamListResponse
    {
        [XmlArray("streams")]
        [XmlArrayItem("stream")]
        [JsonProperty("streams")]
        public StreamItem[] Streams;
    }

    [XmlRoot("get-activities")]
    public class GetRecentActivitiesRequest
    {
        /// <summary>
        /// Both strings are optional, and a null one writes no XML element.
        /// </summary>
        [XmlElement("before")]
        [JsonProperty("before")]
        public string Before { get; set; }

        [XmlElement("after")]
        [JsonProperty("after")]
        public string After { get; set; }
    }

    [ContentType("application/vnd.pulse.activities")]
    [XmlRoot("result")]
    public class GetRecentActivitiesResponse
    {
        [XmlElement("stream")]
        [JsonProperty("stream")]
        public StreamSummary Stream;

        /// <summary>
        /// XmlArray requires ActivitySet to be a collection, and its items are written as activity
        /// elements inside activities.
        /// </summary>
        [XmlArray("activities")]
        [XmlArrayItem("activity")]
        [JsonProperty("activities")]
        public ActivitySet Activities;

        [XmlElement("paging")]
        [JsonProperty("paging")]
        public TimelinePaging Paging;
    }

    [XmlRoot("result")]
    public class LikeResponse
    {
    }

    public class Location
    {
        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name { get; set; }

        [XmlElement("geo")]
        [JsonProperty("geo")]
        public string Geo { get; set; }
    }

    /// <summary>
    /// Newer and older are strings under the paging element, and a null one is left out of the XML.
    /// </summary>
    public class TimelinePaging
    {
        [XmlElement("newer")]
        [JsonProperty("newer")]
        public string Newer;

        [XmlElement("older")]
        [JsonProperty("older")]
        public string Older;
    }
}
