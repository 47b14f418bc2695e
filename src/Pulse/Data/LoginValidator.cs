using System.Linq;
using System.Security.Cryptography;

namespace Pulse.Data
{
    /// <summary>
    /// Checks a user name and password against the internal logins of a database.
    /// </summary>
    public class LoginValidator
    {
        readonly Database _database;

        internal LoginValidator(Database database)
        {
            _database = database;
        }

        /// <param name="userId">The key of the account's AccountProvider/Id link.</param>
        public bool IsValid(string userName, string password, out string userId)
        {
            userId = null;
            if (userName == null || password == null)
                return false;
            lock (_database.SyncRoot)
            {
                InternalLogin login;
                if (!_database.Logins.TryGetValue(userName, out login) || !Hash(password, login.Salt).SequenceEqual(login.Hash))
                    return false;
                userId = login.UserId;
                return true;
            }
        }

        internal static byte[] Hash(string password, byte[] salt)
        {
            using (var derived = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                return derived.GetBytes(32);
            }
        }
    }
}
