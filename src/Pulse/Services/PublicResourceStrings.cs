using System.Collections.Generic;

namespace Pulse.Services
{
    /// <summary>
    /// Messages the services show to users.
    /// </summary>
    public static class PublicResourceStrings
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "LoginAlreadyRegistered", "This login is already registered." },
        };

        public static string GetString(string key)
        {
            return strings[key];
        }
    }
}
