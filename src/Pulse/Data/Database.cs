/*
 * Keeps each database's rows in memory as keyed collections, one instance per name, where a name
 * is built from a connection string's server and database parts. Open looks names up in a static
 * registry under its lock and creates a seeded Database only when asked; Create adds the check
 * that the name is new, and the EnsurePermission methods just require the database to exist. Copy
 * makes shallow copies of rows, so callers edit a copy rather than the stored object.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using Nordetra.Identity.Synchronization;
using Nordetra.Data;

namespace Pulse.Data
{
    /// <summary>
    /// Stand-in for the SQL Server or MongoDB database: the rows of one database, kept in memory
    /// for the life of the process. Databases are registered by server and database name.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Keys ignore case, so "SRV/pulse" and "srv/pulse" name the same database; Create and Open
        /// lock this dictionary to serialize lookups and creation.
        /// </summary>
        static readonly Dictionary<string, Database> registry = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fetched once by reflection because MemberwiseClone is protected and Copy must call it on
        /// rows of any type.
        /// </summary>
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A lock object owned by this instance, separate from the static registry lock.
        /// </summary>
        internal readonly object SyncRoot = new object();
        internal readonly Dictionary<Guid, Account> Accounts = new Dictionary<Guid, Account>();
        internal readonly Dictionary<Guid, Group> Groups = new Dictionary<Guid, Group>();
        /// <summary>
        /// Keyed by group id; addGroup gives every seeded group an empty set, and a HashSet keeps a
        /// member added twice only once.
        /// </summary>
        internal readonly Dictionary<Guid, HashSet<Guid>> Members = new Dictionary<Guid, HashSet<Guid>>();
        internal readonly Dictionary<Guid, List<ExternalSystemLink>> Links = new Dictionary<Guid, List<ExternalSystemLink>>();
        /// <summary>
        /// Keys are compared ignoring case, so two keys differing only in case are one entry;
        /// AccessTokens below uses the default, case-sensitive comparer.
        /// </summary>
        internal readonly Dictionary<string, InternalLogin> Logins = new Dictionary<string, InternalLogin>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<Guid, Feed> Feeds = new Dictionary<Guid, Feed>();
        internal readonly Dictionary<Guid, FeedFilter> FeedFilters = new Dictionary<Guid, FeedFilter>();
        internal readonly Dictionary<Guid, EntityType> EntityTypes = new Dictionary<Guid, EntityType>();
        internal readonly Dictionary<Guid, Page> Pages = new Dictionary<Guid, Page>();
        internal readonly Dictionary<Guid, ListDetail> Lists = new Dictionary<Guid, ListDetail>();
        internal readonly Dictionary<Guid, List<PrincipalAccess>> Access = new Dictionary<Guid, List<PrincipalAccess>>();
        internal readonly List<Subscription> Subscriptions = new List<Subscription>();
        internal readonly Dictionary<Guid, List<SearchSubscription>> PhraseSubscriptions = new Dictionary<Guid, List<SearchSubscription>>();
        internal readonly Dictionary<Guid, DomainSecurity> DomainSecurities = new Dictionary<Guid, DomainSecurity>();
        internal readonly Dictionary<Guid, NotificationSetting> NotificationSettings = new Dictionary<Guid, NotificationSetting>();
        internal readonly Dictionary<Guid, byte[]> SystemCertificates = new Dictionary<Guid, byte[]>();
        internal readonly Dictionary<Guid, FeedView> FeedViews = new Dictionary<Guid, FeedView>();
        /// <summary>
        /// Tuple compares its items by value, so a pair of ids works as a composite key here and in
        /// the other tuple-keyed collections, and a repeated pair is stored once in a HashSet.
        /// </summary>
        internal readonly HashSet<Tuple<Guid, Guid>> SuggestedFeedsRead = new HashSet<Tuple<Guid, Guid>>();
        internal readonly Dictionary<Guid, string> CustomApps = new Dictionary<Guid, string>();
        internal readonly Dictionary<Guid, DateTime> LastOnline = new Dictionary<Guid, DateTime>();
        internal readonly Dictionary<Guid, Activity> Activities = new Dictionary<Guid, Activity>();
        internal readonly HashSet<Tuple<Guid, Guid>> ActivitySubscriptions = new HashSet<Tuple<Guid, Guid>>();
        internal readonly Dictionary<Guid, List<Guid>> ReadLater = new Dictionary<Guid, List<Guid>>();
        internal readonly Dictionary<Tuple<Guid, Guid>, int> Votes = new Dictionary<Tuple<Guid, Guid>, int>();
        internal readonly List<Notification> Notifications = new List<Notification>();
        internal readonly Dictionary<Guid, PulseFile> Files = new Dictionary<Guid, PulseFile>();
        internal readonly Dictionary<Guid, List<Guid>> FileVersions = new Dictionary<Guid, List<Guid>>();
        internal readonly Dictionary<Guid, BlobRow> Blobs = new Dictionary<Guid, BlobRow>();
        internal readonly Dictionary<Guid, Guid> Avatars = new Dictionary<Guid, Guid>();
        internal readonly Dictionary<Guid, VideoItem> Videos = new Dictionary<Guid, VideoItem>();
        internal readonly List<Pulse.Apps.Tasks.Task> Tasks = new List<Pulse.Apps.Tasks.Task>();
        internal readonly List<Pulse.Apps.Tasks.TaskAssignment> TaskAssignments = new List<Pulse.Apps.Tasks.TaskAssignment>();
        internal readonly List<Pulse.Apps.Tasks.TaskResult> TaskResults = new List<Pulse.Apps.Tasks.TaskResult>();
        internal readonly List<Tuple<Guid, Guid>> ActivityInvites = new List<Tuple<Guid, Guid>>();
        internal readonly Dictionary<Guid, ConversationRow> Conversations = new Dictionary<Guid, ConversationRow>();
        internal readonly List<DirectMessageItem> DirectMessages = new List<DirectMessageItem>();
        internal long Sequence;
        internal readonly Dictionary<Guid, FileSource> FileSources = new Dictionary<Guid, FileSource>();
        internal readonly Dictionary<string, CdnConfig> Cdns = new Dictionary<string, CdnConfig>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<Guid, Invite> Invites = new Dictionary<Guid, Invite>();
        internal readonly Dictionary<Guid, GroupSetting> GroupSettings = new Dictionary<Guid, GroupSetting>();
        internal readonly Dictionary<Guid, List<ExternalSystemLink>> GroupLinks = new Dictionary<Guid, List<ExternalSystemLink>>();
        internal readonly Dictionary<string, AccessToken> AccessTokens = new Dictionary<string, AccessToken>();
        internal readonly Dictionary<Tuple<Guid, Guid>, AppPermission> AppPermissions = new Dictionary<Tuple<Guid, Guid>, AppPermission>();
        internal readonly Dictionary<Guid, LogEntry> LogEntries = new Dictionary<Guid, LogEntry>();
        /// <summary>
        /// A new database starts with an empty provider list and version 1.0.
        /// </summary>
        internal Settings Settings = new Settings { AuthenticationProviders = new AuthenticationProviderDescription[0], PulseDatabaseVersion = new Version(1, 0) };
        internal byte[] RootCertificate;
        internal TimeSpan SyncTaskPeriod;
        internal bool SyncTaskEnabled;

        /// <summary>
        /// Runs inside Open while the registry lock is held. The four system groups and six system
        /// entity types are added before DatabaseInitializer runs, so they are already in place
        /// when it starts.
        /// </summary>
        Database()
        {
            addGroup(DatabaseConstants.GroupIds.Administrators, "Administrators", true);
            addGroup(DatabaseConstants.GroupIds.AllUsers, "All Users", false);
            addGroup(DatabaseConstants.GroupIds.Employees, "Employees", true);
            addGroup(DatabaseConstants.GroupIds.Customers, "Customers", false);
            addEntityType(DatabaseConstants.EntityTypes.User, "User", "Users", "user");
            addEntityType(DatabaseConstants.EntityTypes.Group, "Group", "Groups", "group");
            addEntityType(DatabaseConstants.EntityTypes.Tag, "Tag", "Tags", "tag");
            addEntityType(DatabaseConstants.EntityTypes.System, "System", "Systems", "system");
            addEntityType(DatabaseConstants.EntityTypes.Search, "Search", "Searches", "search");
            addEntityType(DatabaseConstants.EntityTypes.Custom, "Custom", "Custom", "custom");
            new DatabaseInitializer().Initialize(this);
        }

        void addGroup(Guid id, string name, bool canViewPublicContent)
        {
            // Indexer assignment replaces any entry with the same id instead of throwing, and the
            // member set is reset along with it.
            Groups[id] = new Group { Id = id, Name = name, SystemGroup = true, CanViewPublicContent = canViewPublicContent };
            Members[id] = new HashSet<Guid>();
        }

        void addEntityType(Guid id, string name, string pluralName, string code)
        {
            EntityTypes[id] = new EntityType { Id = id, Name = name, PluralName = pluralName, Code = code, IsSystem = true };
        }

        /// <summary>
        /// Creates the database; fails if one of that name exists.
        /// </summary>
        public static void Create(string connectionString)
        {
            // Holding the lock across the check and the Open call keeps two concurrent Creates of
            // one name from both passing the check; C# locks are re-entrant, so Open taking the
            // same lock again on this thread does not block.
            lock (registry)
            {
                // nameOf throws DatabaseException for an unparsable string before any database is
                // made.
                if (registry.ContainsKey(nameOf(connectionString)))
                    throw new DatabaseException("A database with that name already exists.");
                Open(connectionString, true);
            }
        }

        /// <summary>
        /// Grants the service's Windows account access to the database; in memory there is no
        /// login to grant, so this only requires the database to exist.
        /// </summary>
        public static void EnsurePermission(string connectionString, string domainName, string userName)
        {
            Open(connectionString);
        }

        /// <summary>
        /// Grants a SQL login access to the database; as EnsurePermission, in memory this only
        /// requires the database to exist.
        /// </summary>
        public static void EnsurePermissionForSqlLogin(string connectionString, string sqlUserName)
        {
            Open(connectionString);
        }

        /// <summary>
        /// Returns the database the connection string names; with create, makes it if missing.
        /// </summary>
        internal static Database Open(string connectionString, bool create = false)
        {
            // The name is computed before taking the lock; a bad connection string fails here with
            // DatabaseException.
            string name = nameOf(connectionString);
            lock (registry)
            {
                Database database;
                if (!registry.TryGetValue(name, out database))
                {
                    // Without create a missing name is an error, so EnsurePermission and
                    // EnsurePermissionForSqlLogin fail for a database that Create has not made.
                    if (!create)
                        throw new DatabaseException("Cannot open database '" + name + "'.");
                    registry[name] = database = new Database();
                }
                return database;
            }
        }

        static string nameOf(string connectionString)
        {
            try
            {
                if (connectionString.StartsWith("mongodb://", StringComparison.OrdinalIgnoreCase))
                {
                    var url = new Uri(connectionString);
                    return url.Host + url.AbsolutePath;
                }
                // For example "Data Source=srv;Initial Catalog=pulse" gives "srv/pulse", the same
                // name as the MongoDB example above, so both strings open the same in-memory
                // database.
                var builder = new SqlConnectionStringBuilder(connectionString);
                return builder.DataSource + "/" + builder.InitialCatalog;
            }
            catch (Exception ex)
            {
                // Any failure, including a null connection string failing at StartsWith, is
                // rethrown as DatabaseException with the cause kept as the inner exception.
                throw new DatabaseException("The connection string is not valid.", ex);
            }
        }

        /// <summary>
        /// The store hands out copies, so a caller's changes count only once it saves them.
        /// </summary>
        internal static T Copy<T>(T row) where T : class
        {
            // MemberwiseClone copies fields one level deep: value fields are duplicated, but
            // reference fields such as arrays, lists or a Task's Assignments still point to the
            // same objects as the stored row. Null passes through as null.
            return row == null ? null : (T)memberwiseClone.Invoke(row, null);
        }
    }

    /// <summary>
    /// An account following a feed filter, with its notification flag.
    /// </summary>
    class Subscription
    {
        public Guid AccountId;
        public Guid FeedFilterId;
        public bool Notifications;
    }

    /// <summary>
    /// A user name and salted password hash; UserId is the key of the account's
    /// AccountProvider/Id link.
    /// </summary>
    class InternalLogin
    {
        /// <summary>
        /// Salt and Hash are arrays, so a Copy of a login shares them with the stored row.
        /// </summary>
        public string UserName;
        public string UserId;
        public byte[] Salt;
        public byte[] Hash;
    }
}
