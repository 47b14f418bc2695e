// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks, and for the Active
// Directory domains behind it: only the members the site calls, over a directory file named by the
// appSettings key "DirectoryFile" of web.config (relative to the site's folder). The file is JSON:
// {"domains":[{"name":…,"users":[{"name":…,"password":…}],"groups":[{"id":<guid>,"name":…,"members":[…]}]}]}.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Configuration;
using Newtonsoft.Json.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1,
        Signing = 8,
        Sealing = 16
    }

    public enum IdentityType
    {
        Name,
        Guid
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalOperationException : Exception
    {
        public PrincipalOperationException(string message) : base(message) { }
    }

    /// <summary>
    /// A connection to one domain of the directory file.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        internal readonly JObject Domain;

        public PrincipalContext(ContextType contextType, string name)
            : this(contextType, name, null, ContextOptions.Negotiate)
        {
        }

        /// <summary>
        /// Throws PrincipalServerDownException when the file has no such domain.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebConfigurationManager.AppSettings["DirectoryFile"]);
            Domain = JObject.Parse(File.ReadAllText(file))["domains"].Children<JObject>()
                .FirstOrDefault(x => string.Equals((string)x["name"], name, StringComparison.OrdinalIgnoreCase));
            if (Domain == null)
                throw new PrincipalServerDownException("The server could not be contacted.");
        }

        /// <summary>
        /// Connects with the user's credentials; throws when they are wrong.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string userName, string password)
            : this(contextType, name, null, ContextOptions.Negotiate)
        {
            if (!ValidateCredentials(userName, password, ContextOptions.Negotiate))
                throw new PrincipalOperationException("The user name or password is incorrect.");
        }

        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            return Domain["users"].Any(x => string.Equals((string)x["name"], userName, StringComparison.OrdinalIgnoreCase) && (string)x["password"] == password);
        }

        internal IEnumerable<GroupPrincipal> Groups
        {
            get { return Domain["groups"].Select(x => new GroupPrincipal(this) { Name = (string)x["name"], Guid = new Guid((string)x["id"]) }); }
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal
    {
        public string Name { get; internal set; }
        public Guid? Guid { get; internal set; }
        public PrincipalContext Context { get; internal set; }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context)
        {
            Context = context;
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            System.Guid id;
            return context.Groups.FirstOrDefault(x => identityType == IdentityType.Guid
                ? System.Guid.TryParse(identityValue, out id) && x.Guid == id
                : string.Equals(x.Name, identityValue, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Finds the principals of the filter's kind in its context.
    /// </summary>
    public class PrincipalSearcher : IDisposable
    {
        readonly Principal _queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            _queryFilter = queryFilter;
        }

        public IEnumerable<Principal> FindAll()
        {
            return _queryFilter.Context.Groups.ToList();
        }

        public void Dispose()
        {
        }
    }
}
