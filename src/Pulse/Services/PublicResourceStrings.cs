/*
 * Maps fixed message keys to the English texts the services show to users, through a lookup in a
 * static dictionary.
 */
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
            { "NoRecipientErrorMessage", "A message needs at least one recipient." },
            { "TheMessageCannotBeBlank", "The message cannot be blank." },
            { "CannotSendMessagesToSelf", "You cannot send messages to yourself." },
            { "DirectMessageParticipantLimitWarning", "A conversation can have at most 10 recipients." },
        };

        public static string GetString(string key)
        {
            // The indexer throws KeyNotFoundException for an unknown key and ArgumentNullException
            // for null, and keys match case-sensitively, so "loginalreadyregistered" is not found.
            return strings[key];
        }
    }
}
