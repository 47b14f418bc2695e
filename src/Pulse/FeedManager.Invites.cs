/*
 * Invites accounts to a page, list, account or activity, and sends the mail through mailInvitation
 * only after the database lock is released. Page invitations also call grantReading under the
 * lock. Invitations by address make disabled accounts in the given groups for unknown addresses
 * and send those a registration invite. Activity invitations record each activity and account pair
 * in ActivityInvites and notify each invitee, and ListInvites reads those pairs back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Invitations to streams and activities.
    /// </summary>
    public partial class FeedManager
    {
        /// <summary>
        /// Mails the users an invitation to the page; those who could not read it are given Read,
        /// Post and Subscribe when the caller may grant access.
        /// </summary>
        public void Invite(IEnumerable<UserAccount> accounts, string message, PageSummary page)
        {
            // The accounts are listed once, so the same ones are both granted access and mailed.
            var invited = accounts.ToList();
            lock (_database.SyncRoot)
            {
                grantReading(page.FeedId, invited);
            }
            // Mail goes out outside the lock, so other callers are not blocked while it is sent.
            mailInvitation(invited, message, page.Name);
        }

        public void Invite(IEnumerable<UserAccount> accounts, string message, ListSummary list)
        {
            mailInvitation(accounts.ToList(), message, list.Name);
        }

        public void Invite(IEnumerable<UserAccount> accounts, string message, Account account)
        {
            mailInvitation(accounts.ToList(), message, account.DisplayName);
        }

        /// <summary>
        /// Invites people by e-mail to the page: an address without an account gets one in the
        /// groups and an invitation to register; each may then read the page.
        /// </summary>
        public void Invite(IEnumerable<string> emailAddresses, string message, Guid[] groupIds, PageSummary page)
        {
            var accounts = new AccountManager(_database);
            var existing = new List<UserAccount>();
            var invites = new List<Invite>();
            lock (_database.SyncRoot)
            {
                foreach (string address in emailAddresses.Select(AccountManager.mailAddress))
                {
                    // Addresses are matched ignoring case, so "A@x" finds the account of "a@x"; if
                    // several share an address, the first found wins.
                    var account = _database.Accounts.Values.OfType<UserAccount>().FirstOrDefault(x => string.Equals(x.EmailAddress, address, StringComparison.OrdinalIgnoreCase));
                    if (account != null)
                        existing.Add(Database.Copy(account));
                    else
                        invites.Add(accounts.createInvite(accounts.insertUser(new UserAccount { EmailAddress = address, Disabled = true }, groupIds.Select(x => _database.Groups[x]).ToArray())));
                }
                // Found and newly made accounts both get access; each invite's account is cast
                // back to UserAccount.
                grantReading(page.FeedId, existing.Concat(invites.Select(x => (UserAccount)x.Account)));
            }
            mailInvitation(existing, message, page.Name);
            // The new accounts get a registration invite instead of the plain mail that existing
            // accounts get.
            foreach (var invite in invites)
                accounts.sendInvite(invite, message, caller.DisplayName + " invites you to " + page.Name + ".");
        }

        void grantReading(Guid feedId, IEnumerable<UserAccount> accounts)
        {
            // A caller without Change on the feed cannot grant access, so nothing is granted and
            // the invitees are only mailed.
            if ((levelOf(feedId, caller) & AccessLevel.Change) == 0)
                return;
            // The feed's list is copied, extended and stored back whole.
            var access = accessList(feedId).ToList();
            // Accounts that can already read get no new entry: of three invitees where one has
            // Read, two entries are added.
            foreach (var account in accounts.Where(x => (levelOf(feedId, x) & AccessLevel.Read) == 0))
                access.Add(new PrincipalAccess(account, AccessLevel.ReadPostLikeAndSubscribe));
            _database.Access[feedId] = access;
        }

        void mailInvitation(List<UserAccount> accounts, string message, string name)
        {
            // Accounts without an address are skipped. A blank or whitespace message leaves only
            // the invitation sentence; otherwise the message comes first, then a blank line.
            foreach (var account in accounts.Where(x => !string.IsNullOrEmpty(x.EmailAddress)))
                Mailer.Send(_database.Settings, account.EmailAddress, caller.DisplayName + " invites you to " + name,
                    (string.IsNullOrWhiteSpace(message) ? "" : message + "\r\n\r\n") + caller.DisplayName + " invites you to " + name + " on Pulse at " + _database.Settings.SiteUrl + ".");
        }

        /// <summary>
        /// Invites the users and the groups' members to the activity: each is notified and mailed.
        /// </summary>
        public void Invite(IEnumerable<UserAccount> accounts, IEnumerable<Group> groups, string message, Activity activity)
        {
            // Null accounts here, and null groups below, are ignored.
            var invited = accounts.Where(x => x != null).ToList();
            List<UserAccount> mailed;
            lock (_database.SyncRoot)
            {
                foreach (var group in groups.Where(x => x != null))
                    invited.AddRange(_database.Members[group.Id].Select(x => _database.Accounts[x]).OfType<UserAccount>());
                // The caller is left out and duplicates are removed, so someone invited both
                // directly and through a group is notified and mailed once.
                mailed = invited.Where(x => x.Id != caller.Id).Distinct(new AccountComparer()).Cast<UserAccount>().ToList();
                var activities = new ActivityManager(_database);
                foreach (var account in mailed)
                {
                    var invite = Tuple.Create(activity.Id, account.Id);
                    // A repeat invitation notifies and mails again but adds no second record.
                    if (!_database.ActivityInvites.Contains(invite))
                        _database.ActivityInvites.Add(invite);
                    activities.notify(account.Id, NotificationFilter.Invite, caller.DisplayName + " invites you to " + (activity.Text ?? activity.ActivityType), activity);
                }
            }
            // The subject quotes the activity's text, or its type when it has none, followed by
            // the feed's name.
            mailInvitation(mailed, message, "\"" + (activity.Text ?? activity.ActivityType) + "\" in " + activity.To.FeedName);
        }

        /// <summary>
        /// The invitations to the activity, each with its account.
        /// </summary>
        public List<Invite> ListInvites(Activity activity)
        {
            lock (_database.SyncRoot)
            {
                // Each stored pair becomes an Invite whose account is looked up by the pair's
                // second item.
                return _database.ActivityInvites.Where(x => x.Item1 == activity.Id).Select(x => new Invite { Account = new AccountManager(_database).GetAccount(x.Item2) }).ToList();
            }
        }
    }
}
