/*
 * Defines the request that sets whether a stream is enabled and its empty result. It also defines
 * two results that read a stream's state: its notification setting, and whether it is disabled and
 * has a pending invite.
 */
using System.Xml.Serialization;

namespace Pulse.Services
{
    [XmlRoot(ElementName = "status")]
    public class DisableStreamRequest
    {
        /// <summary>
        /// The request carries enabled, while GetStreamStatusResponse reports disabled, so the two
        /// flags have opposite meanings.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute("enabled")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "enabled")]
        public bool Enabled;
    }

    [XmlRoot(ElementName = "result")]
    public class DisableStreamResponse
    {

    }

    [XmlRoot(ElementName = "result")]
    public class GetStreamNotificationSettingsResponse
    {
        [Newtonsoft.Json.JsonPropertyAttribute("notificationSetting")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "notificationSetting")]
        public UserNotificationSetting NotificationSetting;
    }

    [XmlRoot(ElementName = "result")]
    public class GetStreamStatusResponse
    {
        [Newtonsoft.Json.JsonPropertyAttribute("disabled")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "disabled")]
        public bool Disabled;

        [Newtonsoft.Json.JsonPropertyAttribute("pendingInvite")]
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "pendingInvite")]
        public bool PendingInvite;
    }
}
