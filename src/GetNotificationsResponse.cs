/*
 * Models a page of notifications returned to a client: the stream the page belongs to, the
 * notifications themselves, the count of unread ones and paging information. Each Notification
 * holds a link, text, a read flag, a creation time, an image and a reference that points to a
 * further URL. NotificationSet is a Collection of Notification, so the array attributes on the
 * response write it as a notifications element with one notification item per entry.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using Pulse.Services.Rest;
using Newtonsoft.Json;

namespace Pulse.Services
{
    public class Notification
    {
        [JsonProperty("url")]
        [XmlElement("url")]
        public string Url;

        [JsonProperty("text")]
        [XmlElement("text")]
        public string Text;

        [JsonProperty("isRead")]
        [XmlElement("isRead")]
        public bool IsRead;

        [JsonProperty("created")]
        [XmlElement("created")]
        public DateTime Created;

        [JsonProperty("image")]
        [XmlElement("image")]
        public string Image;

        [JsonProperty("reference")]
        [XmlElement("reference")]
        public NotificationReference Reference;

        /// <summary>
        /// Serializers use this parameterless constructor; the other constructor sets every field
        /// in one call.
        /// </summary>
        public Notification()
        {

        }

        public Notification(string url, string text, bool isRead, NotificationReference reference, DateTime created, string image)
        {
            Url = url;
            Text = text;
            IsRead = isRead;
            Reference = reference;
            Created = created;
            Image = image;
        }
    }

    public class NotificationReference
    {
        [JsonProperty("url")]
        [XmlElement("url")]
        public string Url;

        public NotificationReference()
        {

        }

        public NotificationReference(string url)
        {
            Url = url;
        }
    }    

    public class NotificationSet : System.Collections.ObjectModel.Collection<Notification>
    {
        public NotificationSet()
        {
        }
    }
    
    [XmlRoot(ElementName = "result")]
    [ContentType("application/vnd.pulse.notifications")]
    public class GetNotificationsResponse
    {
        [JsonProperty("stream")]
        [XmlElement("stream")]
        public StreamSummary Stream;

        [JsonProperty("notifications")]
        [XmlArray("notifications"), XmlArrayItem("notification")]
        public NotificationSet Notifications;

        /// <summary>
        /// The unread total is stored in its own field rather than computed from the notifications
        /// list on this page.
        /// </summary>
        [JsonProperty("totalUnread")]
        [XmlElement("totalUnread")]
        public int TotalUnread;

        [JsonProperty("paging")]
        [XmlElement("paging")]
        public TimelinePaging Paging;
    }
}
