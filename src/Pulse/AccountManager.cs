using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nordetra.Identity.Synchronization;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Accounts, groups, logins and the links of accounts to outside systems.
    /// </summary>
    public class AccountManager
    {
        // Protects the stored PKCS#12 copy of the root certificate's key.
        const string storePassword = "password";

        readonly Database _database;

        internal AccountManager(Database database)
        {
            _database = database;
        }

        public Account GetAccount(Guid accountId)
        {
            lock (_database.SyncRoot)
            {
                Account account;
                _database.Accounts.TryGetValue(accountId, out account);
                return Database.Copy(account);
            }
        }

        /// <summary>
        /// The account linked to the key in the outside system, through any provider when
        /// authenticationProviderId is AuthenticationProviders.Any.
        /// </summary>
        public Account GetLinkedAccount(string externalSystem, string key, Guid authenticationProviderId)
        {
            lock (_database.SyncRoot)
            {
                foreach (var links in _database.Links)
                {
                    if (_database.Accounts.ContainsKey(links.Key) && links.Value.Any(x => x.ExternalSystem == externalSystem &&
                            string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase) &&
                            (authenticationProviderId == DatabaseConstants.AuthenticationProviders.Any || x.AuthenticationProviderId == authenticationProviderId)))
                        return Database.Copy(_database.Accounts[links.Key]);
                }
                return null;
            }
        }

        public Group GetGroup(Guid groupId)
        {
            lock (_database.SyncRoot)
            {
                Group group;
                _database.Groups.TryGetValue(groupId, out group);
                return Database.Copy(group);
            }
        }

        public bool IsInGroup(Account account, Group group)
        {
            lock (_database.SyncRoot)
            {
                HashSet<Guid> members;
                return account != null && group != null && _database.Members.TryGetValue(group.Id, out members) && members.Contains(account.Id);
            }
        }

        /// <summary>
        /// True when one of the account's groups may read public content; customers' groups may not.
        /// </summary>
        public bool CanViewPublicContent(Guid accountId)
        {
            lock (_database.SyncRoot)
            {
                return _database.Members.Any(x => x.Value.Contains(accountId) && _database.Groups[x.Key].CanViewPublicContent);
            }
        }

        /// <summary>
        /// Adds a user name and password login to the account, with its AccountProvider/Id and
        /// AccountProvider/Name links.
        /// </summary>
        public void CreateInternalLogin(Guid accountId, string userName, string password)
        {
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            var login = new InternalLogin { UserName = userName, UserId = Guid.NewGuid().ToString(), Salt = salt, Hash = LoginValidator.Hash(password, salt) };
            lock (_database.SyncRoot)
            {
                if (_database.Logins.ContainsKey(userName))
                    throw new ValidationPulseException("The user name is already taken.");
                _database.Logins[userName] = login;
                List<ExternalSystemLink> links;
                if (!_database.Links.TryGetValue(accountId, out links))
                    _database.Links[accountId] = links = new List<ExternalSystemLink>();
                links.Add(new ExternalSystemLink(DatabaseConstants.ExternalSystems.AccountProviderId, login.UserId, DatabaseConstants.AuthenticationProviders.Internal));
                links.Add(new ExternalSystemLink(DatabaseConstants.ExternalSystems.AccountProviderName, userName, DatabaseConstants.AuthenticationProviders.Internal));
            }
        }

        /// <summary>
        /// Creates a system account with its feed.
        /// </summary>
        public SystemAccount CreateSystem(string name, string description, bool isBrowsable, Guid? domainSecurityProviderId, Guid? accountId, Guid? feedId, bool checkAccess = false)
        {
            var system = new SystemAccount
            {
                Id = accountId ?? Guid.NewGuid(),
                FeedId = feedId ?? Guid.NewGuid(),
                Name = name,
                Description = description,
                IsBrowsable = isBrowsable,
                DomainSecurityProviderId = domainSecurityProviderId
            };
            Insert(system, DatabaseConstants.EntityTypes.System);
            return Database.Copy(system);
        }

        /// <summary>
        /// Stores a new account with its feed and the feed's primary filter.
        /// </summary>
        internal void Insert(Account account, Guid entityTypeId)
        {
            lock (_database.SyncRoot)
            {
                if (_database.Accounts.ContainsKey(account.Id))
                    throw new ValidationPulseException("The account already exists.");
                if (account.FeedId == Guid.Empty)
                    account.FeedId = Guid.NewGuid();
                _database.Accounts[account.Id] = Database.Copy(account);
                _database.Feeds[account.FeedId] = new Feed { FeedId = account.FeedId, EntityTypeId = entityTypeId };
                var filter = new FeedFilter { FeedFilterId = Guid.NewGuid(), FeedId = account.FeedId };
                _database.FeedFilters[filter.FeedFilterId] = filter;
            }
        }

        /// <summary>
        /// Makes a self-signed root certificate with a 2048-bit RSA key and stores it.
        /// </summary>
        public void GenerateAndSetRootCertificate()
        {
            using (var key = new RSACryptoServiceProvider(2048))
            {
                var builder = new Mono.Security.X509.X509CertificateBuilder(3)
                {
                    SerialNumber = Guid.NewGuid().ToByteArray(),
                    IssuerName = "CN=Pulse Root",
                    SubjectName = "CN=Pulse Root",
                    NotBefore = DateTime.UtcNow.Date,
                    NotAfter = DateTime.UtcNow.Date.AddYears(20),
                    SubjectPublicKey = key,
                    Hash = "SHA256"
                };
                builder.Extensions.Add(new Mono.Security.X509.Extensions.BasicConstraintsExtension { CertificateAuthority = true });
                var pfx = new Mono.Security.X509.PKCS12 { Password = storePassword };
                pfx.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(key)));
                pfx.AddPkcs8ShroudedKeyBag(key);
                lock (_database.SyncRoot)
                {
                    _database.RootCertificate = pfx.GetBytes();
                }
            }
        }

        /// <summary>
        /// The root certificate with its private key, or null before one is made.
        /// </summary>
        public X509Certificate2 GetRootCertificate()
        {
            lock (_database.SyncRoot)
            {
                return _database.RootCertificate == null ? null : new X509Certificate2(_database.RootCertificate, storePassword, X509KeyStorageFlags.Exportable);
            }
        }

        public List<Invite> ListInvites(bool? accepted)
        {
            throw new NotImplementedException();
        }

        public void InviteUsers(string[] emailAddresses, string personalMessage)
        {
            throw new NotImplementedException();
        }

        public Account AcceptInvite(string inviteCode)
        {
            throw new NotImplementedException();
        }

        public void ImportUsers(DataTable users, bool sendInvites, string customMessage = null)
        {
            throw new NotImplementedException();
        }

        public void Update(Account account)
        {
            throw new NotImplementedException();
        }

        public Account GetAccountByFeed(Guid feedId)
        {
            throw new NotImplementedException();
        }

        public Group CreateGroup(string name, string description, bool systemGroup, bool canViewPublicContent)
        {
            throw new NotImplementedException();
        }

        public void Update(Group group)
        {
            throw new NotImplementedException();
        }

        public void Delete(Group group)
        {
            throw new NotImplementedException();
        }

        public List<Account> ListMembers(Group group)
        {
            throw new NotImplementedException();
        }

        public void SetMembers(Group group, Account[] accounts)
        {
            throw new NotImplementedException();
        }

        public GroupSetting GetGroupSettingByGroupId(Guid groupId)
        {
            throw new NotImplementedException();
        }

        public void SaveGroupSetting(Guid groupId, string hostSiteUrl)
        {
            throw new NotImplementedException();
        }

        public List<ExternalSystemLink> ListExternalSystemLinksForAccount(Guid accountId)
        {
            throw new NotImplementedException();
        }

        public void SetExternalSystemLinksForAccount(Guid accountId, List<ExternalSystemLink> links)
        {
            throw new NotImplementedException();
        }

        public List<ExternalSystemLink> ListExternalSystemLinksForGroup(Guid groupId)
        {
            throw new NotImplementedException();
        }

        public void SetExternalSystemLinksForGroup(Guid groupId, List<ExternalSystemLink> links)
        {
            throw new NotImplementedException();
        }

        public TimeSpan SyncTaskPeriod
        {
            set { throw new NotImplementedException(); }
        }

        public void EnableSyncTask(bool enable)
        {
            throw new NotImplementedException();
        }
    }
}
