using System;

namespace Pulse
{
    /// <summary>
    /// The rights a user grants an application (client); RestOperationAttribute.Demand names one.
    /// </summary>
    [Flags]
    public enum AppPermission
    {
        None = 0,
        Public = 1,
        Api = 2,
        Grant = 4
    }
}
