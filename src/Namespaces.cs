// Namespaces that the files name in a using directive but whose types are not part of this
// assembly; declared empty so those directives resolve.
namespace MongoDB.Bson { }
namespace Neudesic { }
namespace Neudesic.Identity.Synchronization { }
namespace Neudesic.Messaging { }
namespace Nordetra { }
namespace Nordetra.Cloud.Storage { }
namespace Nordetra.Data.MongoDB { }
namespace Nordetra.Digest { }
namespace Nordetra.Extensions { }
namespace Nordetra.Http { }
namespace Nordetra.Identity { }
namespace Nordetra.IdentityModel { }
namespace Nordetra.RestService { }
namespace Nordetra.Scheduling { }
namespace Nordetra.ServiceModel { }
namespace Nordetra.ServiceModel.Description { }
namespace Nordetra.ServiceModel.OpenSocial.Rest { }
namespace Nordetra.ServiceModel.Web { }
namespace Nordetra.Threading { }
namespace Nordetra.Web { }
namespace Nordetra.Web.Rest { }
namespace Pulse.Application { }
namespace Pulse.Apps { }
namespace Pulse.Apps.Ecosystem { }
namespace Pulse.Apps.Media { }
namespace Pulse.Apps.Tasks { }
namespace Pulse.Authorization { }
namespace Pulse.Backends.Ef { }
namespace Pulse.Data.MongoDB { }
namespace Pulse.Data.Social { }
namespace Pulse.Digest { }
namespace Pulse.Extensions.OpenGraph { }
namespace Pulse.Extensions.Scripting.Scripting { }
namespace Pulse.Extensions.Security { }
namespace Pulse.Extensions.Storage { }
namespace Pulse.Extensions.UserProfiles { }
namespace Pulse.Extensions.WindowsAzure.ServiceBus { }
namespace Pulse.Identity { }
namespace Pulse.Licensing { }
namespace Pulse.Logging { }
namespace Pulse.Mail { }
namespace Pulse.Media { }
namespace Pulse.Messages { }
namespace Pulse.Messaging { }
namespace Pulse.Net { }
namespace Pulse.ObjectModel.DatabaseObjects { }
namespace Pulse.Payload { }
namespace Pulse.QueryProvider { }
namespace Pulse.Scheduling { }
namespace Pulse.Security { }
namespace Pulse.Security.Principal { }
namespace Pulse.SecurityToken { }
namespace Pulse.Serialization { }
namespace Pulse.Services.Activities { }
namespace Pulse.Services.Aggregations { }
namespace Pulse.Services.Feeds { }
namespace Pulse.Services.Media { }
namespace Pulse.Services.Messages { }
namespace Pulse.Services.Model { }
namespace Pulse.Services.Replies { }
namespace Pulse.Services.Rest.Authentication { }
namespace Pulse.Services.Results { }
namespace Pulse.Syndication { }
namespace Pulse.Triggers { }
namespace Pulse.Video { }
namespace Pulse.Video.Service.Interface { }
namespace Pulse.Web.Http { }
namespace Pulse.Web.Rest { }
namespace Pulse.Web.Utilities { }

namespace Pulse.Extensions.Services
{
    /// <summary>
    /// Target of the RestAttribute aliases in the DTO files; nothing applies it.
    /// </summary>
    public class RestAttribute : System.Attribute
    {
    }
}
