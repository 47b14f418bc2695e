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

    public class NotFoundPulseException : PulseException
    {
        public NotFoundPulseException() : base("Not found") { }
        public NotFoundPulseException(string message) : base(message) { }
    }

    /// <summary>
    /// The action was done already (a second like or subscription).
    /// </summary>
    public class DuplicateActionPulseException : PulseException
    {
        public DuplicateActionPulseException() : base("The action was already taken.") { }
    }

    /// <summary>
    /// There is nothing to undo.
    /// </summary>
    public class NoActionPulseException : PulseException
    {
        public NoActionPulseException() : base("There is nothing to undo.") { }
    }
}
