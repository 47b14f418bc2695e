using System;
using System.Security.Cryptography;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Applications, their access tokens and the rights users grant them.
    /// </summary>
    public class AccessManager
    {
        readonly Database _database;

        internal AccessManager(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// A new 2048-bit RSA key pair, each half as RSA key XML.
        /// </summary>
        public void GenerateAuthenticationKeys(out string publicKey, out string privateKey)
        {
            using (var key = new RSACryptoServiceProvider(2048))
            {
                publicKey = key.ToXmlString(false);
                privateKey = key.ToXmlString(true);
            }
        }

        public bool GetAccountForToken(string token, out Account account, out ClientInfo clientInfo)
        {
            throw new NotImplementedException();
        }

        public AccessToken GetAccessToken(string clientKey, string userName, string password)
        {
            throw new NotImplementedException();
        }

        public AppPermission GetMyPermission(ClientInfo clientInfo)
        {
            throw new NotImplementedException();
        }
    }

    public class LogManager
    {
        readonly Database _database;

        internal LogManager(Database database)
        {
            _database = database;
        }

        public LogEntry GetLogEntry(Guid logEntryId)
        {
            throw new NotImplementedException();
        }
    }
}
