/*
 * Two per-stream request bodies share the "settings" root: one wraps a UserNotificationSetting
 * made of boolean flags, and the other carries a language string. Each flag is a plain bool, so an
 * element missing from a payload deserializes to false.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    [XmlRoot("settings")]
    public class UpdateStreamSettingsRequest
    {
        [JsonProperty("notificationSetting")]
        [XmlElement("notificationSetting")]
        public UserNotificationSetting NotificationSetting;
    }

    /// <summary>
    /// Both request classes use the root "settings", so the XML alone does not identify which one
    /// was sent; the caller picks the type to deserialize into.
    /// </summary>
    [XmlRoot("settings")]
    public class UpdateStreamLanguageSettingsRequest
    {
        [JsonProperty("language")]
        [XmlElement("language")]
        public string Language;
    }

    public class UserNotificationSetting
    {
        [JsonProperty("disabled")]
        [XmlElement("disabled")]
        public bool Disabled;
        
        [XmlElement("answerDisabled")]
        [JsonProperty("answerDisabled")]
        public bool AnswerDisabled;		
        
        [JsonProperty("commentDisabled")]
        [XmlElement("commentDisabled")]
        public bool CommentDisabled;

        [XmlElement("likeDisabled")]
        [JsonProperty("likeDisabled")]
        public bool LikeDisabled;

        [XmlElement("subscribeDisabled")]
        [JsonProperty("subscribeDisabled")]
        public bool SubscribeDisabled;

        [XmlElement("postDisabled")]
        [JsonProperty("postDisabled")]
        public bool PostDisabled;

        [JsonProperty("mentionDisabled")]
        [XmlElement("mentionDisabled")]
        public bool MentionDisabled;

        [JsonProperty("askDisabled")]
        [XmlElement("askDisabled")]
        public bool AskDisabled;

        [JsonProperty("inviteDisabled")]
        [XmlElement("inviteDisabled")]
        public bool InviteDisabled;		

        [XmlElement("dailyDigestDisabled")]
        [JsonProperty("dailyDigestDisabled")]
        public bool DailyDigestDisabled;


        [XmlElement("taskDisabled")]
        [JsonProperty("taskDisabled")]
        public bool TaskDisabled;		

        /// <summary>
        /// The XML element here is "directMessageDisable" while the JSON key is
        /// "directMessageDisabled". XmlSerializer skips unknown elements by default, so an XML
        /// payload that uses the JSON spelling leaves this flag false.
        /// </summary>
        [XmlElement("directMessageDisable")]
        [JsonProperty("directMessageDisabled")]
        public bool DirectMessageDisabled;		


        /// <summary>
        /// XmlSerializer needs this parameterless constructor; it leaves all twelve flags false.
        /// </summary>
        public UserNotificationSetting() { }
        /// <summary>
        /// The twelve boolean arguments map one-to-one onto the fields in declaration order.
        /// Because they are all positional bools, a swapped pair still compiles, so match calls
        /// against this order.
        /// </summary>
        public UserNotificationSetting(bool disabled, bool answerDisabled, bool commentDisabled, bool likeDisabled, bool subscribeDisabled, bool postDisabled, bool mentionDisabled, bool askDisabled, bool inviteDisabled, bool dailyDigestDisabled, bool taskDisabled, bool directMessageDisabled)
        {
            this.Disabled = disabled;
            this.AnswerDisabled = answerDisabled;
            this.CommentDisabled = commentDisabled;
            this.LikeDisabled = likeDisabled;
            this.SubscribeDisabled = subscribeDisabled;
            this.PostDisabled = postDisabled;
            this.MentionDisabled = mentionDisabled;
            this.AskDisabled = askDisabled;
            this.InviteDisabled = inviteDisabled;
            this.DailyDigestDisabled = dailyDigestDisabled;
            this.TaskDisabled = taskDisabled;
            this.DirectMessageDisabled = directMessageDisabled;
        }
    }
   
}
