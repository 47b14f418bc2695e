using System;

namespace Pulse.Data
{
    /// <summary>
    /// Adds the PulseAdmin account to a new database. On IIS its first sign-in is Windows
    /// authentication; here, the stand-in for that is an internal login whose user name and
    /// password come from PULSE_ADMIN_USER (default "admin") and PULSE_ADMIN_PASSWORD, made only
    /// when a password is set.
    /// </summary>
    public class DatabaseInitializer
    {
        public void Initialize(Database database)
        {
            lock (database.SyncRoot)
            {
                if (database.Accounts.ContainsKey(DatabaseConstants.AccountIds.PulseAdmin))
                    return;

                var accounts = new AccountManager(database);
                accounts.Insert(new UserAccount { Id = DatabaseConstants.AccountIds.PulseAdmin, FirstName = "Pulse", LastName = "Admin" }, DatabaseConstants.EntityTypes.User);
                database.Members[DatabaseConstants.GroupIds.Administrators].Add(DatabaseConstants.AccountIds.PulseAdmin);
                database.Members[DatabaseConstants.GroupIds.AllUsers].Add(DatabaseConstants.AccountIds.PulseAdmin);

                string password = Environment.GetEnvironmentVariable("PULSE_ADMIN_PASSWORD");
                if (!string.IsNullOrEmpty(password))
                    accounts.CreateInternalLogin(DatabaseConstants.AccountIds.PulseAdmin, Environment.GetEnvironmentVariable("PULSE_ADMIN_USER") ?? "admin", password);
            }
        }
    }
}
