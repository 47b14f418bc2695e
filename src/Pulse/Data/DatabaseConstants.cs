/*
 * Fixed ids and key strings shared by every database: the Database constructor seeds its four
 * system groups and six entity types from GroupIds and EntityTypes, and the other classes name
 * well-known accounts, a system, authentication providers and the property names of
 * account-provider links. Guid cannot be a C# constant, so the ids are static readonly fields
 * parsed from their strings once per process.
 */
using System;

namespace Pulse.Data
{
    /// <summary>
    /// Ids and names of the rows every database starts with.
    /// </summary>
    public static class DatabaseConstants
    {
        public static class GroupIds
        {
            public static readonly Guid Administrators = new Guid("88039c6f-81d2-4983-8925-3b200816f63f");
            public static readonly Guid AllUsers = new Guid("1f455a9f-df14-4f73-8738-c2cfebba4191");
            public static readonly Guid Employees = new Guid("ff4fbe68-56c4-4ae4-ad4b-8c137504a40a");
            public static readonly Guid Customers = new Guid("4e7046e7-15e0-4a09-ac91-d7bb7c09268b");
        }

        public static class AccountIds
        {
            /// <summary>
            /// These are account ids; SystemIds.PulseWorker below holds a different value, so the
            /// two PulseWorker ids are not interchangeable.
            /// </summary>
            public static readonly Guid PulseAdmin = new Guid("7e2429fe-0d16-4f4d-a632-eae2abc6192d");
            public static readonly Guid PulseWorker = new Guid("6d335682-3541-44ca-858a-6b0d93390dee");
        }

        public static class SystemIds
        {
            public static readonly Guid PulseWorker = new Guid("cb9f6d8b-3f1c-453a-8dc8-4faa8781c94d");
        }

        public static class EntityTypes
        {
            public static readonly Guid User = new Guid("f7dbac0f-c46a-4881-8abc-2a165ce25f48");
            public static readonly Guid Group = new Guid("b5a38ffe-e16c-4fc2-95d3-e8a2909b3a18");
            public static readonly Guid Tag = new Guid("928f5523-2e08-4eef-a75c-6ba79909e053");
            public static readonly Guid System = new Guid("8940fe2a-810c-41c2-b634-a8e0d16d9ff1");
            public static readonly Guid Search = new Guid("49dbed0c-aeac-478d-9d5d-e493d2b7f375");
            public static readonly Guid Custom = new Guid("bdc8a2d9-9705-41c9-a0e2-d1a6657eaee5");
        }

        public static class AuthenticationProviders
        {
            /// <summary>
            /// Matches a link of any provider.
            /// </summary>
            public static readonly Guid Any = Guid.Empty;

            /// <summary>
            /// The provider of the internal (user name and password) logins.
            /// </summary>
            public static readonly Guid Internal = new Guid("3c655a92-e5f6-4767-b142-da875522c5cb");
        }

        public static class ExternalSystems
        {
            /// <summary>
            /// InternalLogin.UserId holds the value stored under this key for the login's account,
            /// as that class's note says.
            /// </summary>
            public const string AccountProviderId = "AccountProvider/Id";
            public const string AccountProviderName = "AccountProvider/Name";
            public const string AccountProviderSource = "AccountProvider/Source";
            public const string AccountProviderType = "AccountProvider/Type";
        }
    }
}
