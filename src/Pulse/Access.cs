using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse
{
    /// <summary>
    /// An account or a group, to whom access is granted.
    /// </summary>
    public interface IPulsePrincipal
    {
        Guid Id { get; }
    }

    /// <summary>
    /// The access list of a stream.
    /// </summary>
    public class Access
    {
        public Access(IEnumerable<PrincipalAccess> principalAccess)
        {
            PrincipalAccess = principalAccess.ToList();
        }

        public List<PrincipalAccess> PrincipalAccess { get; private set; }
    }

    /// <summary>
    /// The rights of one principal; equal when principal and level are.
    /// </summary>
    public class PrincipalAccess
    {
        public PrincipalAccess(IPulsePrincipal principal, AccessLevel level)
        {
            Principal = principal;
            Level = level;
        }

        /// <param name="role">The name of an access level, in any case.</param>
        public PrincipalAccess(IPulsePrincipal principal, string role)
            : this(principal, (AccessLevel)Enum.Parse(typeof(AccessLevel), role, true))
        {
        }

        /// <summary>
        /// The default rights: to read.
        /// </summary>
        public PrincipalAccess(IPulsePrincipal principal)
            : this(principal, AccessLevel.Read)
        {
        }

        public IPulsePrincipal Principal { get; private set; }
        public AccessLevel Level { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as PrincipalAccess;
            return other != null && other.Principal.Id == Principal.Id && other.Level == Level;
        }

        public override int GetHashCode()
        {
            return Principal.Id.GetHashCode() ^ Level.GetHashCode();
        }
    }

    /// <summary>
    /// How a system's stream is secured: by a domain security provider, or else by its access list.
    /// </summary>
    public class DomainSecurity
    {
        public Guid Id { get; set; }
        public Guid FeedId { get; set; }
        public Guid? DomainSecurityProviderId { get; set; }
    }
}
