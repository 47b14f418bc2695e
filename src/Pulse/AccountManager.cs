using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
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
        /// Creates a system account with its feed, secured by the domain security provider if one
        /// is given; the creator owns it, and follows it when subscribeCreator.
        /// </summary>
        public SystemAccount CreateSystem(string name, string description, bool isBrowsable, Guid? domainSecurityProviderId, Guid? accountId, Guid? feedId, bool subscribeCreator = false)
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
            var creator = PulseContext.Current == null ? null : PulseContext.Current.SecurityContext.Account;
            lock (_database.SyncRoot)
            {
                Insert(system, DatabaseConstants.EntityTypes.System, creator == null ? (Guid?)null : creator.Id);
                var security = new DomainSecurity { Id = Guid.NewGuid(), FeedId = system.FeedId, DomainSecurityProviderId = domainSecurityProviderId };
                _database.DomainSecurities[security.Id] = security;
                if (subscribeCreator && creator != null)
                    new FeedManager(_database).SubscribeToAccount(system, _database.FeedFilters.Values.First(x => x.FeedId == system.FeedId).FeedFilterId);
            }
            return Database.Copy(system);
        }

        /// <summary>
        /// Stores a new account with its feed and the feed's primary filter, which the account
        /// follows.
        /// </summary>
        internal void Insert(Account account, Guid entityTypeId, Guid? ownerId = null)
        {
            lock (_database.SyncRoot)
            {
                if (_database.Accounts.ContainsKey(account.Id))
                    throw new ValidationPulseException("The account already exists.");
                if (account.FeedId == Guid.Empty)
                    account.FeedId = Guid.NewGuid();
                _database.Accounts[account.Id] = Database.Copy(account);
                var feed = new FeedManager(_database).insertFeed(account.FeedId, entityTypeId, ownerId);
                _database.Subscriptions.Add(new Subscription { AccountId = account.Id, FeedFilterId = _database.FeedFilters.Values.First(x => x.FeedId == feed.FeedId).FeedFilterId, Notifications = true });
            }
        }

        /// <summary>
        /// Makes a self-signed root certificate with a 2048-bit RSA key and stores it.
        /// </summary>
        public void GenerateAndSetRootCertificate()
        {
            var pfx = selfSigned("CN=Pulse Root", true);
            lock (_database.SyncRoot)
            {
                _database.RootCertificate = pfx;
            }
        }

        /// <summary>
        /// A self-signed certificate with a 2048-bit RSA key, as PKCS#12 with the key.
        /// </summary>
        static byte[] selfSigned(string subject, bool certificateAuthority)
        {
            // Mono's X509Certificate2 loses a PKCS#12 key whose private numbers start with a zero byte.
            var key = new RSACryptoServiceProvider(2048);
            while (new[] { key.ExportParameters(true) }.Any(x => new[] { x.D, x.P, x.Q, x.DP, x.DQ, x.InverseQ }.Any(y => y[0] == 0)))
                key = new RSACryptoServiceProvider(2048);
            using (key)
            {
                // X.509 serial numbers are positive: the first byte is the most significant.
                var serialNumber = Guid.NewGuid().ToByteArray();
                serialNumber[0] &= 0x7f;
                var builder = new Mono.Security.X509.X509CertificateBuilder(3)
                {
                    SerialNumber = serialNumber,
                    IssuerName = subject,
                    SubjectName = subject,
                    NotBefore = DateTime.UtcNow.Date,
                    NotAfter = DateTime.UtcNow.Date.AddYears(20),
                    SubjectPublicKey = key,
                    Hash = "SHA256"
                };
                builder.Extensions.Add(new Mono.Security.X509.Extensions.BasicConstraintsExtension { CertificateAuthority = certificateAuthority });
                var pfx = new Mono.Security.X509.PKCS12 { Password = storePassword };
                pfx.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(key)));
                pfx.AddPkcs8ShroudedKeyBag(key);
                return pfx.GetBytes();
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

        /// <summary>
        /// The invites, all or only the accepted (true) or open (false) ones, each with its account.
        /// </summary>
        public List<Invite> ListInvites(bool? accepted)
        {
            lock (_database.SyncRoot)
            {
                return _database.Invites.Values.Where(x => accepted == null || (x.AcceptedUtc != null) == accepted).Select(x =>
                {
                    var invite = Database.Copy(x);
                    invite.Account = GetAccount(x.AccountId);
                    return invite;
                }).ToList();
            }
        }

        /// <summary>
        /// Invites each address: a new account waits, disabled, for the invite to be accepted; the
        /// invite's code is mailed with the personal message. Nobody is invited when an address
        /// is not valid.
        /// </summary>
        public void InviteUsers(string[] emailAddresses, string personalMessage)
        {
            var invites = new List<Invite>();
            lock (_database.SyncRoot)
            {
                foreach (string address in emailAddresses)
                    mailAddress(address);
                foreach (string address in emailAddresses)
                {
                    var account = _database.Accounts.Values.OfType<UserAccount>().FirstOrDefault(x => string.Equals(x.EmailAddress, address, StringComparison.OrdinalIgnoreCase))
                                  ?? insertUser(new UserAccount { EmailAddress = mailAddress(address), Disabled = true }, null);
                    invites.Add(createInvite(account));
                }
            }
            foreach (var invite in invites)
                sendInvite(invite, personalMessage);
        }

        internal Invite createInvite(UserAccount account)
        {
            var invite = new Invite { Id = Guid.NewGuid(), Code = Guid.NewGuid().ToString("N"), AccountId = account.Id, Account = account };
            _database.Invites[invite.Id] = invite;
            return invite;
        }

        /// <param name="lead">What the invitation is to, when it is more than the site.</param>
        internal void sendInvite(Invite invite, string message, string lead = null)
        {
            var settings = _database.Settings;
            Mailer.Send(settings, ((UserAccount)invite.Account).EmailAddress, "Your invitation to Pulse",
                (string.IsNullOrWhiteSpace(message) ? "" : message + "\r\n\r\n") + (lead == null ? "" : lead + "\r\n") +
                "You are invited to join Pulse at " + settings.SiteUrl + ".\r\nRegister with the invite code " + invite.Code + ".");
        }

        internal static string mailAddress(string address)
        {
            try
            {
                return new MailAddress(address).Address;
            }
            catch (Exception ex)
            {
                throw new ValidationPulseException("'" + address + "' is not a valid e-mail address.", ex);
            }
        }

        /// <summary>
        /// Uses up the open invite of the code and enables its account; null when there is none.
        /// </summary>
        public Account AcceptInvite(string inviteCode)
        {
            lock (_database.SyncRoot)
            {
                var invite = _database.Invites.Values.FirstOrDefault(x => x.Code == inviteCode && x.AcceptedUtc == null);
                if (invite == null)
                    return null;
                invite.AcceptedUtc = DateTime.UtcNow;
                _database.Accounts[invite.AccountId].Disabled = false;
                return GetAccount(invite.AccountId);
            }
        }

        /// <summary>
        /// Adds a user for each row (columns EmailAddress, FirstName, LastName, Location, Cell,
        /// Phone, Title, Department, and Groups: group names split by commas or semicolons, else
        /// Employees). Checks every row before it adds any; with sendInvites each user is invited.
        /// </summary>
        public void ImportUsers(DataTable users, bool sendInvites, string customMessage = null)
        {
            var rows = new List<Tuple<UserAccount, Group[]>>();
            var invites = new List<Invite>();
            lock (_database.SyncRoot)
            {
                foreach (DataRow row in users.Rows)
                {
                    string line = "Row " + (rows.Count + 1) + ": ";
                    string address = valueOf(row, "EmailAddress");
                    if (address == null)
                        throw new ValidationPulseException(line + "an e-mail address is required.");
                    address = mailAddress(address);
                    if (_database.Accounts.Values.OfType<UserAccount>().Any(x => string.Equals(x.EmailAddress, address, StringComparison.OrdinalIgnoreCase)) ||
                        rows.Any(x => string.Equals(x.Item1.EmailAddress, address, StringComparison.OrdinalIgnoreCase)))
                        throw new ValidationPulseException(line + "a user with the e-mail address '" + address + "' already exists.");
                    var groups = (valueOf(row, "Groups") ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(name =>
                    {
                        var group = _database.Groups.Values.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (group == null)
                            throw new ValidationPulseException(line + "there is no group '" + name.Trim() + "'.");
                        return group;
                    }).ToArray();
                    rows.Add(Tuple.Create(new UserAccount
                    {
                        EmailAddress = address,
                        FirstName = valueOf(row, "FirstName"),
                        LastName = valueOf(row, "LastName"),
                        Location = valueOf(row, "Location"),
                        Cell = valueOf(row, "Cell"),
                        Phone = valueOf(row, "Phone"),
                        Title = valueOf(row, "Title"),
                        Department = valueOf(row, "Department"),
                        Disabled = sendInvites
                    }, groups));
                }
                foreach (var row in rows)
                {
                    var account = insertUser(row.Item1, row.Item2);
                    if (sendInvites)
                        invites.Add(createInvite(account));
                }
            }
            foreach (var invite in invites)
                sendInvite(invite, customMessage);
        }

        static string valueOf(DataRow row, string column)
        {
            string value = row.Table.Columns.Contains(column) ? (row[column] as string ?? "").Trim() : "";
            return value == "" ? null : value;
        }

        /// <summary>
        /// Stores a new user in All Users and the given groups, or in Employees when none are given.
        /// </summary>
        internal UserAccount insertUser(UserAccount account, Group[] groups)
        {
            account.Id = Guid.NewGuid();
            Insert(account, DatabaseConstants.EntityTypes.User);
            _database.Members[DatabaseConstants.GroupIds.AllUsers].Add(account.Id);
            if (groups == null || groups.Length == 0)
                groups = new[] { _database.Groups[DatabaseConstants.GroupIds.Employees] };
            foreach (var group in groups)
                _database.Members[group.Id].Add(account.Id);
            return Database.Copy(account);
        }

        public void Update(Account account)
        {
            lock (_database.SyncRoot)
            {
                if (!_database.Accounts.ContainsKey(account.Id))
                    throw new ValidationPulseException("The account does not exist.");
                _database.Accounts[account.Id] = Database.Copy(account);
            }
        }

        public Account GetAccountByFeed(Guid feedId)
        {
            lock (_database.SyncRoot)
            {
                return Database.Copy(_database.Accounts.Values.FirstOrDefault(x => x.FeedId == feedId));
            }
        }

        public Group CreateGroup(string name, string description, bool systemGroup, bool canViewPublicContent)
        {
            var group = new Group { Id = Guid.NewGuid(), Name = name, Description = description, SystemGroup = systemGroup, CanViewPublicContent = canViewPublicContent };
            lock (_database.SyncRoot)
            {
                _database.Groups[group.Id] = group;
                _database.Members[group.Id] = new HashSet<Guid>();
            }
            return Database.Copy(group);
        }

        public void Update(Group group)
        {
            lock (_database.SyncRoot)
            {
                if (!_database.Groups.ContainsKey(group.Id))
                    throw new ValidationPulseException("The group does not exist.");
                _database.Groups[group.Id] = Database.Copy(group);
            }
        }

        /// <summary>
        /// Deletes the group with its memberships, setting and links; the built-in groups stay.
        /// </summary>
        public void Delete(Group group)
        {
            lock (_database.SyncRoot)
            {
                if (_database.Groups[group.Id].SystemGroup)
                    throw new ValidationPulseException("A system group cannot be deleted.");
                _database.Groups.Remove(group.Id);
                _database.Members.Remove(group.Id);
                _database.GroupSettings.Remove(group.Id);
                _database.GroupLinks.Remove(group.Id);
            }
        }

        public List<Account> ListMembers(Group group)
        {
            lock (_database.SyncRoot)
            {
                return _database.Members[group.Id].Select(x => GetAccount(x)).ToList();
            }
        }

        /// <summary>
        /// Makes the accounts the group's members; null entries are skipped.
        /// </summary>
        public void SetMembers(Group group, Account[] accounts)
        {
            lock (_database.SyncRoot)
            {
                _database.Members[group.Id] = new HashSet<Guid>(accounts.Where(x => x != null).Select(x => x.Id));
            }
        }

        public GroupSetting GetGroupSettingByGroupId(Guid groupId)
        {
            lock (_database.SyncRoot)
            {
                GroupSetting setting;
                _database.GroupSettings.TryGetValue(groupId, out setting);
                return setting;
            }
        }

        public void SaveGroupSetting(Guid groupId, string hostSiteUrl)
        {
            lock (_database.SyncRoot)
            {
                var setting = GetGroupSettingByGroupId(groupId);
                _database.GroupSettings[groupId] = new GroupSetting(setting == null ? Guid.NewGuid() : setting.Id, groupId, hostSiteUrl);
            }
        }

        public List<ExternalSystemLink> ListExternalSystemLinksForAccount(Guid accountId)
        {
            return listLinks(_database.Links, accountId);
        }

        /// <summary>
        /// Replaces the account's links.
        /// </summary>
        public void SetExternalSystemLinksForAccount(Guid accountId, List<ExternalSystemLink> links)
        {
            lock (_database.SyncRoot)
            {
                _database.Links[accountId] = links.ToList();
            }
        }

        public List<ExternalSystemLink> ListExternalSystemLinksForGroup(Guid groupId)
        {
            return listLinks(_database.GroupLinks, groupId);
        }

        public void SetExternalSystemLinksForGroup(Guid groupId, List<ExternalSystemLink> links)
        {
            lock (_database.SyncRoot)
            {
                _database.GroupLinks[groupId] = links.ToList();
            }
        }

        List<ExternalSystemLink> listLinks(Dictionary<Guid, List<ExternalSystemLink>> table, Guid id)
        {
            lock (_database.SyncRoot)
            {
                List<ExternalSystemLink> links;
                return table.TryGetValue(id, out links) ? links.ToList() : new List<ExternalSystemLink>();
            }
        }

        /// <summary>
        /// The system's certificate with its private key, or null before one is made.
        /// </summary>
        public X509Certificate2 GetSystemCertificate(SystemAccount system)
        {
            lock (_database.SyncRoot)
            {
                byte[] pfx;
                return _database.SystemCertificates.TryGetValue(system.Id, out pfx) ? new X509Certificate2(pfx, storePassword, X509KeyStorageFlags.Exportable) : null;
            }
        }

        /// <summary>
        /// Gives the system a new self-signed certificate in its name.
        /// </summary>
        public void SetX509CertificateToSelfSignedCertificate(SystemAccount system)
        {
            var pfx = selfSigned("CN=" + system.Name.Replace(",", "\\,"), false);
            lock (_database.SyncRoot)
            {
                _database.SystemCertificates[system.Id] = pfx;
            }
        }

        /// <summary>
        /// Mails the account its open invitation again, making one if it has none.
        /// </summary>
        public void ResendInvite(UserAccount account, string customMessage)
        {
            demandChange(account);
            Invite invite;
            lock (_database.SyncRoot)
            {
                invite = _database.Invites.Values.FirstOrDefault(x => x.AccountId == account.Id && x.AcceptedUtc == null) ?? createInvite(account);
                invite = Database.Copy(invite);
                invite.Account = GetAccount(account.Id);
            }
            sendInvite(invite, customMessage);
        }

        public bool IsInvitePending(UserAccount account)
        {
            lock (_database.SyncRoot)
            {
                return _database.Invites.Values.Any(x => x.AccountId == account.Id && x.AcceptedUtc == null);
            }
        }

        /// <summary>
        /// Throws Forbidden unless the caller may change the account (itself, or an administrator).
        /// </summary>
        void demandChange(Account account)
        {
            if (!new FeedManager(_database).CanAccess(AccessLevel.Change, account))
                throw new ForbiddenPulseException();
        }

        public void EnableAccount(Account account)
        {
            setDisabled(account, false);
        }

        public void DisableAccount(Account account)
        {
            setDisabled(account, true);
        }

        void setDisabled(Account account, bool disabled)
        {
            lock (_database.SyncRoot)
            {
                demandChange(account);
                _database.Accounts[account.Id].Disabled = disabled;
            }
        }

        /// <summary>
        /// Deletes the account with its feed, memberships, links, logins, invites and settings.
        /// </summary>
        public void Delete(Account account, FeedManager feeds)
        {
            lock (_database.SyncRoot)
            {
                demandChange(account);
                var userIds = listLinks(_database.Links, account.Id).Where(x => x.ExternalSystem == DatabaseConstants.ExternalSystems.AccountProviderId).Select(x => x.Key).ToList();
                foreach (var login in _database.Logins.Values.Where(x => userIds.Contains(x.UserId)).ToList())
                    _database.Logins.Remove(login.UserName);
                foreach (var members in _database.Members.Values)
                    members.Remove(account.Id);
                foreach (var invite in _database.Invites.Values.Where(x => x.AccountId == account.Id).ToList())
                    _database.Invites.Remove(invite.Id);
                _database.Subscriptions.RemoveAll(x => x.AccountId == account.Id);
                _database.PhraseSubscriptions.Remove(account.Id);
                _database.NotificationSettings.Remove(account.Id);
                _database.SystemCertificates.Remove(account.Id);
                _database.Links.Remove(account.Id);
                _database.Accounts.Remove(account.Id);
                feeds.removeFeed(account.FeedId);
            }
        }

        /// <summary>
        /// True for an account that a directory keeps (linked by a source other than an invite).
        /// </summary>
        public bool AccountIsSynchronized(Account account)
        {
            return ListExternalSystemLinksForAccount(account.Id).Any(x => x.ExternalSystem == DatabaseConstants.ExternalSystems.AccountProviderSource && x.Key != "Invite");
        }

        public bool CanViewPublicContent(Account account)
        {
            return CanViewPublicContent(account.Id);
        }

        /// <summary>
        /// Whether the caller may see public content.
        /// </summary>
        public bool CanViewPublicContent()
        {
            return PulseContext.Current.SecurityContext.CanViewPublicContent;
        }

        /// <summary>
        /// The group linked to the key in the outside system.
        /// </summary>
        public Group GetLinkedGroup(string externalSystem, string key, Guid authenticationProviderId)
        {
            lock (_database.SyncRoot)
            {
                var links = _database.GroupLinks.FirstOrDefault(x => x.Value.Any(y => y.ExternalSystem == externalSystem && string.Equals(y.Key, key, StringComparison.OrdinalIgnoreCase) &&
                    (authenticationProviderId == DatabaseConstants.AuthenticationProviders.Any || y.AuthenticationProviderId == authenticationProviderId)));
                return links.Value == null ? null : GetGroup(links.Key);
            }
        }

        /// <summary>
        /// The caller's notification setting, or null before one is saved.
        /// </summary>
        public NotificationSetting GetMyNotificationSetting()
        {
            lock (_database.SyncRoot)
            {
                NotificationSetting setting;
                _database.NotificationSettings.TryGetValue(PulseContext.Current.SecurityContext.Account.Id, out setting);
                return setting;
            }
        }

        public void SaveNotificationSetting(Account account, bool disabled, bool answerDisabled, bool commentDisabled, bool likeDisabled, bool subscribeDisabled, bool postDisabled,
            bool mentionDisabled, bool askDisabled, bool inviteDisabled, bool dailyDigestDisabled, bool taskDisabled, bool directMessageDisabled)
        {
            lock (_database.SyncRoot)
            {
                NotificationSetting old;
                _database.NotificationSettings.TryGetValue(account.Id, out old);
                _database.NotificationSettings[account.Id] = new NotificationSetting(old == null ? Guid.NewGuid() : old.Id, account.FeedId, disabled, answerDisabled, commentDisabled,
                    likeDisabled, subscribeDisabled, postDisabled, mentionDisabled, askDisabled, inviteDisabled, dailyDigestDisabled, taskDisabled, directMessageDisabled);
            }
        }

        /// <summary>
        /// Sets the user's default language.
        /// </summary>
        public void SaveLanguageSetting(Account account, string language)
        {
            lock (_database.SyncRoot)
            {
                var user = (UserAccount)_database.Accounts[account.Id];
                user.Settings = new Pulse.Services.UserSettings(user.Settings != null && user.Settings.AllowImpersonation, language);
            }
        }

        /// <summary>
        /// The users whose name or e-mail address holds the phrase, by name; customers and
        /// disabled users only when asked for.
        /// </summary>
        public IEnumerable<UserAccount> FindUsers(string phrase, out int total, Guid? groupId, bool? includeCustomers, bool? includeDisabled, int? pageSize, int? page)
        {
            lock (_database.SyncRoot)
            {
                var customers = _database.Members[DatabaseConstants.GroupIds.Customers];
                var users = _database.Accounts.Values.OfType<UserAccount>()
                                     .Where(x => FeedManager.contains(x.DisplayName, phrase) || FeedManager.contains(x.EmailAddress, phrase))
                                     .Where(x => includeCustomers == true || !customers.Contains(x.Id))
                                     .Where(x => includeDisabled == true || !x.Disabled)
                                     .OrderBy(x => x.DisplayName).ToList();
                total = users.Count;
                if (pageSize != null)
                    users = users.Skip((page ?? 0) * pageSize.Value).Take(pageSize.Value).ToList();
                return users.Select(x => Database.Copy(x)).ToList();
            }
        }

        /// <summary>
        /// The user's login name, or null.
        /// </summary>
        public string GetUserNameByAccount(UserAccount account)
        {
            return ListExternalSystemLinksForAccount(account.Id).Where(x => x.ExternalSystem == DatabaseConstants.ExternalSystems.AccountProviderName).Select(x => x.Key).FirstOrDefault();
        }

        /// <summary>
        /// The groups whose name holds the phrase, by name; Customers and All Users only when asked
        /// for.
        /// </summary>
        public IEnumerable<Group> FindGroups(string phrase, bool? includeCustomers, bool? includeAllUsers, bool? includeAnonymous)
        {
            lock (_database.SyncRoot)
            {
                return _database.Groups.Values.Where(x => FeedManager.contains(x.Name, phrase))
                                .Where(x => includeCustomers == true || x.Id != DatabaseConstants.GroupIds.Customers)
                                .Where(x => includeAllUsers == true || x.Id != DatabaseConstants.GroupIds.AllUsers)
                                .OrderBy(x => x.Name).Select(x => Database.Copy(x)).ToList();
            }
        }

        /// <summary>
        /// True for a group linked to a directory group.
        /// </summary>
        public bool IsGroupSynchronized(Group group)
        {
            return ListExternalSystemLinksForGroup(group.Id).Count > 0;
        }

        /// <summary>
        /// The browsable systems whose name holds the phrase.
        /// </summary>
        public IEnumerable<SystemAccount> FindSystems(string phrase, out int total)
        {
            lock (_database.SyncRoot)
            {
                var systems = _database.Accounts.Values.OfType<SystemAccount>().Where(x => x.IsBrowsable && FeedManager.contains(x.Name, phrase)).OrderBy(x => x.Name).Select(x => Database.Copy(x)).ToList();
                total = systems.Count;
                return systems;
            }
        }

        /// <summary>
        /// How long after its last sign of life an account counts as online.
        /// </summary>
        static readonly TimeSpan onlineWindow = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Whether the account said it was online within the last five minutes.
        /// </summary>
        public bool IsOnline(Account account)
        {
            lock (_database.SyncRoot)
            {
                DateTime lastOnline;
                return account != null && _database.LastOnline.TryGetValue(account.Id, out lastOnline) && DateTime.UtcNow - lastOnline < onlineWindow;
            }
        }

        /// <summary>
        /// The caller is online now.
        /// </summary>
        public void UpdateLastOnline()
        {
            lock (_database.SyncRoot)
            {
                _database.LastOnline[PulseContext.Current.SecurityContext.Account.Id] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The online accounts whose streams the account follows.
        /// </summary>
        public IEnumerable<Account> GetOnlineFollowedAccounts(Account account)
        {
            lock (_database.SyncRoot)
            {
                var followed = _database.Subscriptions.Where(x => x.AccountId == account.Id).Select(x => _database.FeedFilters[x.FeedFilterId].FeedId).ToList();
                return _database.Accounts.Values.Where(x => x.Id != account.Id && followed.Contains(x.FeedId) && IsOnline(x)).Select(x => Database.Copy(x)).ToList();
            }
        }

        /// <summary>
        /// The user's custom apps, as the client stored them.
        /// </summary>
        public string GetUserCustomApps(UserAccount account)
        {
            lock (_database.SyncRoot)
            {
                string customApps;
                _database.CustomApps.TryGetValue(account.Id, out customApps);
                return customApps;
            }
        }

        public void UpdateUserCustomApps(UserAccount account, string customApps)
        {
            lock (_database.SyncRoot)
            {
                _database.CustomApps[account.Id] = customApps;
            }
        }

        /// <summary>
        /// How often the accounts of the directories are synchronized, once the task is enabled.
        /// </summary>
        public TimeSpan SyncTaskPeriod
        {
            set
            {
                lock (_database.SyncRoot)
                {
                    _database.SyncTaskPeriod = value;
                }
            }
        }

        public void EnableSyncTask(bool enable)
        {
            lock (_database.SyncRoot)
            {
                _database.SyncTaskEnabled = enable;
            }
        }
    }
}
