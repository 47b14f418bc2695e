using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Applications, their access tokens and the rights users grant them.
    /// </summary>
    public class AccessManager
    {
        // Seconds a token of the OAuth authorization lives, unless it is for offline access.
        const int tokenLifetime = 3600;

        static List<ClientInfo> _clients;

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

        /// <summary>
        /// The registered client applications: the file that the ClientsFile setting names.
        /// </summary>
        static List<ClientInfo> clients
        {
            get
            {
                if (_clients == null)
                    _clients = JsonConvert.DeserializeObject<List<ClientInfo>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PulseConfiguration.Current.ClientsFile)));
                return _clients;
            }
        }

        /// <summary>
        /// The registered client whose id (its key) is given, or null.
        /// </summary>
        public ClientInfo GetClient(string clientId)
        {
            Guid id;
            return Guid.TryParse(clientId, out id) ? Database.Copy(clients.FirstOrDefault(x => x.Id == id)) : null;
        }

        /// <summary>
        /// The rights the caller has granted the client.
        /// </summary>
        public AppPermission GetMyPermission(ClientInfo clientInfo)
        {
            var account = PulseContext.Current.SecurityContext.Account;
            AppPermission permission = AppPermission.None;
            if (account != null && clientInfo != null)
            {
                lock (_database.SyncRoot)
                {
                    _database.AppPermissions.TryGetValue(Tuple.Create(account.Id, clientInfo.Id), out permission);
                }
            }
            return permission;
        }

        public void SetMyPermission(ClientInfo clientInfo, AppPermission permission)
        {
            lock (_database.SyncRoot)
            {
                _database.AppPermissions[Tuple.Create(PulseContext.Current.SecurityContext.Account.Id, clientInfo.Id)] = permission;
            }
        }

        /// <summary>
        /// A token for the client to act as the user whose user name and password are given; it does
        /// not expire. Throws when the client or the credentials are unknown.
        /// </summary>
        public AccessToken GetAccessToken(string clientKey, string userName, string password)
        {
            var client = GetClient(clientKey);
            if (client == null)
                throw new ValidationPulseException("Unknown client.");
            string userId;
            if (!_database.Settings.GetUserNamePasswordValidator(_database).IsValid(userName, password, out userId))
                throw new AccessDeniedPulseException();
            var account = new AccountManager(_database).GetLinkedAccount(DatabaseConstants.ExternalSystems.AccountProviderId, userId, DatabaseConstants.AuthenticationProviders.Any);
            if (account == null || account.Disabled)
                throw new AccessDeniedPulseException();
            return createToken(client.Id, account.Id, null);
        }

        /// <param name="state">Always null in the callers.</param>
        public AccessToken GetAccessToken(string clientId, Account user, bool offlineAccess, object state)
        {
            var client = GetClient(clientId);
            if (client == null)
                throw new ValidationPulseException("Unknown client.");
            return createToken(client.Id, user.Id, offlineAccess ? (int?)null : tokenLifetime);
        }

        AccessToken createToken(Guid clientId, Guid accountId, int? expiration)
        {
            var value = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(value);
            }
            var token = new AccessToken
            {
                Value = BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(),
                Expiration = expiration,
                AccountId = accountId,
                ClientId = clientId,
                ExpiresUtc = expiration == null ? (DateTime?)null : DateTime.UtcNow.AddSeconds(expiration.Value)
            };
            lock (_database.SyncRoot)
            {
                _database.AccessTokens[token.Value] = token;
            }
            return Database.Copy(token);
        }

        /// <summary>
        /// False when the token is unknown, expired, or its account is disabled.
        /// </summary>
        public bool GetAccountForToken(string token, out Account account, out ClientInfo clientInfo)
        {
            account = null;
            clientInfo = null;
            lock (_database.SyncRoot)
            {
                AccessToken stored;
                Account owner;
                if (!_database.AccessTokens.TryGetValue(token, out stored) || stored.ExpiresUtc < DateTime.UtcNow ||
                    !_database.Accounts.TryGetValue(stored.AccountId, out owner) || owner.Disabled)
                    return false;
                account = Database.Copy(owner);
                clientInfo = GetClient(stored.ClientId.ToString());
                return true;
            }
        }
    }

    public class LogManager
    {
        readonly Database _database;

        internal LogManager(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// Records an event; returns its id, or null while no database is configured.
        /// </summary>
        public Guid? Add(TraceEventType type, int eventId, string message)
        {
            if (_database == null)
                return null;
            var entry = new LogEntry { Id = Guid.NewGuid(), TimeUtc = DateTime.UtcNow, EventId = eventId, Type = type.ToString(), Message = message };
            lock (_database.SyncRoot)
            {
                _database.LogEntries[entry.Id] = entry;
            }
            return entry.Id;
        }

        public LogEntry GetLogEntry(Guid logEntryId)
        {
            lock (_database.SyncRoot)
            {
                LogEntry entry;
                _database.LogEntries.TryGetValue(logEntryId, out entry);
                return Database.Copy(entry);
            }
        }
    }
}
