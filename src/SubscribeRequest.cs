/*
 * Subscription request with three optional flags, each kept in a nullable field that JSON binds
 * directly; XML reads and writes them through plain bool properties.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
	[XmlRoot("subscribe")]
	public class SubscribeRequest
	{
		[XmlElement("phrase")]
		[JsonProperty("phrase")]
		public string Phrase;

		[JsonProperty("url")]
		[XmlElement("url")]
		public string Url;
		
		[JsonProperty("isSubscribed")]
		[XmlIgnore]
		public bool? IsSubscribedField;

		[XmlIgnore]
		[JsonProperty("isFavorite")]
		public bool? IsFavoriteField;

		[XmlIgnore]
		[JsonProperty("notifications")]
		public bool? NotificationsField;

		[XmlElement("isSubscribed")]
		[JsonIgnore]
		public bool IsSubscribed
		{
			get
			{
				// Unset and false both read as false; IsSubcribedIsSpecified tells them apart.
				return IsSubscribedField.HasValue && IsSubscribedField.Value == true;
			}
			set
			{
				// Any assignment, even false, marks the flag as set.
				IsSubscribedField = value;
			}
		}

		[XmlIgnore]
		public bool IsSubcribedIsSpecified
		{
			get
			{
				return IsSubscribedField.HasValue;
			}
			// Setting false clears the field to null, so the flag reads as unset; setting true
			// changes nothing, since only a real value makes it set.
			set
			{
				if (! value)
				{
					IsSubscribedField = null;
				}
			}
		}

		[JsonIgnore]
		[XmlElement("isFavorite")]
		public bool IsFavorite
		{
			get
			{
				return IsFavoriteField.HasValue && IsFavoriteField.Value == true;
			}
			set
			{
				IsFavoriteField = value;
			}
		}

		/// <summary>
		/// Same rules as IsSubcribedIsSpecified, applied to the favorite flag.
		/// </summary>
		[XmlIgnore]
		public bool IsFavoriteIsSpecified
		{
			get
			{
				return IsFavoriteField.HasValue;
			}
			set
			{
				if (! value)
				{
					IsFavoriteField = null;
				}
			}
		}

		[JsonIgnore]
		[XmlElement("notifications")]
		public bool Notifications
		{
			get
			{
				return NotificationsField.HasValue && NotificationsField.Value == true;
			}
			set
			{
				NotificationsField = value;
			}
		}

		[XmlIgnore]
		public bool NotificationsIsSpecified
		{
			get
			{
				return NotificationsField.HasValue;
			}
			set
			{
				if (! value)
				{
					NotificationsField = null;
				}
			}
		}
	}
}
