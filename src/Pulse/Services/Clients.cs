using System;

namespace Pulse.Services
{
    /// <summary>
    /// Client keys of the applications made for Pulse.
    /// </summary>
    public static class Clients
    {
        public static readonly Guid Android = new Guid("7efd5976-9510-48b6-95d2-daf7fe42b90e");
    }
}
