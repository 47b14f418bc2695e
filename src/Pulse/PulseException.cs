using System;

namespace Pulse
{
    /// <summary>
    /// A business rule failed; the services answer 500 with its message.
    /// </summary>
    public class PulseException : Exception
    {
        public PulseException(string message) : base(message) { }
        public PulseException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ValidationPulseException : PulseException
    {
        public ValidationPulseException(string message) : base(message) { }
        public ValidationPulseException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// The caller may not do this (403).
    /// </summary>
    public class ForbiddenPulseException : PulseException
    {
        public ForbiddenPulseException() : base("Forbidden") { }
    }

    /// <summary>
    /// The caller must sign in first (401).
    /// </summary>
    public class AccessDeniedPulseException : PulseException
    {
        public AccessDeniedPulseException() : base("Access denied") { }
    }

    public class CdnConfigException : PulseException
    {
        public CdnConfigException(string message) : base(message) { }
    }

    public class NotificationEmailConfigException : PulseException
    {
        public NotificationEmailConfigException(string message) : base(message) { }
    }
}
