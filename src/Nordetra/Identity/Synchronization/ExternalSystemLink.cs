using System;

namespace Nordetra.Identity.Synchronization
{
    /// <summary>
    /// Ties an account or group to its key in an outside system, such as a directory.
    /// </summary>
    public class ExternalSystemLink
    {
        public ExternalSystemLink(string externalSystem, string key, Guid authenticationProviderId)
        {
            ExternalSystem = externalSystem;
            Key = key;
            AuthenticationProviderId = authenticationProviderId;
        }

        public string ExternalSystem { get; private set; }
        public string Key { get; private set; }
        public Guid AuthenticationProviderId { get; private set; }
    }
}
