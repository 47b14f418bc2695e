/*
 * Holds user profile data and per-user settings as plain property bags. Each property serializes
 * to the same camel-case element name under both XmlSerializer and Json.NET. The parameterless
 * constructors let serializers build instances, and the other constructors fill the fields
 * directly. The longer UserInfo constructor chains to the shorter one and only adds UserName, so
 * the display name is derived in one place. No constructor sets Groups or Settings, so they stay
 * null until a caller assigns them.
 */
#region Using Clause




using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;

using System.ServiceModel.Channels;

using System.Xml.Serialization;

using Newtonsoft.Json;

#endregion

namespace Pulse.Services
{
    public class UserInfo
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; every property keeps its default
        /// value.
        /// </summary>
        public UserInfo()
        {
        }
        public UserInfo(string id, string firstName, string lastName, string title, string location, string department, string image, string emailAddress,
            string phone, string cell, string url, bool enabled)
        {
            Phone = phone;
            Cell = cell;
            Id = id;
            FirstName = firstName;
            LastName = lastName;
            // Joins the first and last names with one space and drops a blank last name. A null or
            // empty first name falls back to lastName alone. For example, ("Ann", "Lee") gives
            // "Ann Lee", ("Ann", " ") gives "Ann", and (null, "Lee") gives "Lee".
            Name = firstName != null && firstName.Length > 0 ? firstName + (string.IsNullOrWhiteSpace(lastName) ? string.Empty : " " + lastName) : lastName;
            Title = title;
            Location = location;
            Department = department;
            EmailAddress = emailAddress;
            Image = image;
            Url = url;
            Enabled = enabled;
        }
        public UserInfo(string id, string firstName, string lastName, string title, string location, string department, string image, string emailAddress,
            string phone, string cell, string url, string userName, bool enabled) :
            this(id, firstName, lastName, title, location, department, image, emailAddress, phone, cell, url, enabled)
        {
            // This runs after the chained constructor, so every other field is already set.
            UserName = userName;
        }

        /// <summary>
        /// Name is stored on its own, so changing FirstName or LastName later does not update it.
        /// </summary>
        [XmlElement("name")]
        [JsonPropertyAttribute("name")]
        public string Name { get; set; }
        [XmlElement("url")]
        [JsonPropertyAttribute("url")]
        public string Url { get; set; }
        [XmlElement("id")]
        [JsonPropertyAttribute("id")]
        public string Id { get; set; }
        [XmlElement("emailAddress")]
        [JsonPropertyAttribute("emailAddress")]
        public string EmailAddress { get; set; }
        [XmlElement("firstName")]
        [JsonPropertyAttribute("firstName")]
        public string FirstName { get; set; }
        [XmlElement("lastName")]
        [JsonPropertyAttribute("lastName")]
        public string LastName { get; set; }
        [XmlElement("title")]
        [JsonPropertyAttribute("title")]
        public string Title { get; set; }
        [XmlElement("department")]
        [JsonPropertyAttribute("department")]
        public string Department { get; set; }
        [XmlElement("location")]
        [JsonPropertyAttribute("location")]
        public string Location { get; set; }
        [XmlElement("cell")]
        [JsonPropertyAttribute("cell")]
        public string Cell { get; set; }
        [XmlElement("phone")]
        [JsonPropertyAttribute("phone")]
        public string Phone { get; set; }
        [XmlElement("image")]
        [JsonPropertyAttribute("image")]
        public string Image { get; set; }
        [XmlElement("enabled")]
        [JsonPropertyAttribute("enabled")]
        public bool Enabled { get; set; }
        [XmlElement("groups")]
        [JsonPropertyAttribute("groups")]
        public string Groups { get; set; }
        /// <summary>
        /// This nested element is null unless a caller assigns it.
        /// </summary>
        [XmlElement("settings")]
        [JsonPropertyAttribute("settings")]
        public UserSettings Settings { get; set; }
        [XmlElement("userName")]
        [JsonPropertyAttribute("userName")]
        public string UserName { get; set; }
    }
    public class UserSettings
    {
        public UserSettings()
        {
        }
        public UserSettings(bool allowImpersonation, string defaultLanguage)
        {
            AllowImpersonation = allowImpersonation;
            DefaultLanguage = defaultLanguage;
        }

        [XmlElement("allowImpersonation")]
        [JsonPropertyAttribute("allowImpersonation")]
        public bool AllowImpersonation { get; set; }
        [XmlElement("defaultLanguage")]
        [JsonPropertyAttribute("defaultLanguage")]
        public string DefaultLanguage { get; set; }
    }
}
