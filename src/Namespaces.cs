// Namespaces that the files name in a using directive but whose types are not part of this
// assembly; declared empty so those directives resolve.
namespace Neudesic { }
namespace Neudesic.Identity.Synchronization { }
namespace Neudesic.Messaging { }
namespace Nordetra { }
namespace Nordetra.Cloud.Storage { }
namespace Nordetra.Identity { }
namespace Nordetra.ServiceModel { }
namespace Nordetra.ServiceModel.Description { }
namespace Nordetra.ServiceModel.Web { }
namespace Pulse.Apps { }
namespace Pulse.Apps.Tasks { }
namespace Pulse.Authorization { }
namespace Pulse.Data.Social { }
namespace Pulse.Extensions.Scripting.Scripting { }
namespace Pulse.Extensions.Security { }
namespace Pulse.Extensions.Storage { }
namespace Pulse.Extensions.WindowsAzure.ServiceBus { }
namespace Pulse.Media { }
namespace Pulse.Net { }
namespace Pulse.ObjectModel.DatabaseObjects { }
namespace Pulse.Security { }
namespace Pulse.Security.Principal { }
namespace Pulse.Services.Model { }
namespace Pulse.Services.Rest.Authentication { }
namespace Pulse.Web.Http { }
namespace Pulse.Web.Rest { }

namespace Pulse.Extensions.Services
{
    /// <summary>
    /// Target of the RestAttribute aliases in the DTO files; nothing applies it.
    /// </summary>
    public class RestAttribute : System.Attribute
    {
    }
}
