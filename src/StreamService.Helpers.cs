/*
 * Private helpers for the stream REST service. The entity and feed loaders call the backend and
 * turn its not-found, forbidden and access-denied exceptions into the matching Abort call,
 * returning null afterwards. Vote helpers map between integers and the strings up, down and none.
 * createUrl picks a URL base from the request Accept header, and the UserInfo builders use it for
 * avatar and profile links. Static lock objects are shared by every StreamService instance.
 */
using System;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using Newtonsoft.Json;
using System.Linq;
using System.Xml.Serialization;
using System.Web;
using Microsoft.Win32;

namespace Pulse.Services
{
    public partial class StreamService : RestService 
    {

        #region Private Members

        /// <summary>
        /// Turns the string into a Guid through resolveEntityId and loads it. If that fails, it
        /// calls Abort.NotFound and returns null.
        /// </summary>
        private IFeed getEntity(string entityId, AccessLevel minimumAccessLevel = AccessLevel.Reader)
        {
            Guid g;

            if (resolveEntityId(entityId, out g))
            {
                return getEntity(g, minimumAccessLevel);
            }
            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// Tries the id as a feed first. If there is none, it loads a stream at the required access
        /// level and then the stream's feed. A feed found directly is access-checked here instead.
        /// The three known exceptions go to Abort calls; any other exception propagates.
        /// </summary>
        private IFeed getEntity(Guid entityId, AccessLevel minimumAccessLevel = AccessLevel.Reader)
        {
            try
            {
                var stream = Backend.Feeds.GetFeed(entityId, false);

                if (stream == null)
                {
                    var item = Backend.Feeds.GetStream(entityId, minimumAccessLevel);

                    stream = Backend.Feeds.GetFeedByStream(item, minimumAccessLevel);
                }
                else if (!Backend.Feeds.CanAccess(minimumAccessLevel, stream)) 
                { 
                    // Caught just below and turned into Abort.Forbidden, the same as a backend
                    // refusal.
                    throw new ForbiddenPulseException(); 
                }
                return stream;
            }
            catch (NotFoundPulseException e) { Abort.NotFound(); }
            catch (ForbiddenPulseException e) { Abort.Forbidden(); }
            catch(AccessDeniedPulseException e) { Abort.AccessDenied(); }
            return null;
        }

        /// <summary>
        /// A null filter, and also any of the three caught exceptions after its own Abort call,
        /// falls through to Abort.NotFound.
        /// </summary>
        private IFeedFilter getFeed(Guid feedId, AccessLevel minimumAccessLevel = AccessLevel.Reader)
        {
            try
            {
                var item = Backend.Feeds.GetFeedFilter(feedId, minimumAccessLevel);

                if (item != null)
                {
                    return item;
                }
            }
            catch (NotFoundPulseException e) { Abort.NotFound(); }
            catch (ForbiddenPulseException e) { Abort.Forbidden(); }
            catch (AccessDeniedPulseException e) { Abort.AccessDenied(); }
            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// Loads the activity, then the filter named by its To.FeedFilterId. A null filter is
        /// returned as is, and only the caught exceptions reach Abort.NotFound.
        /// </summary>
        private IFeedFilter getFeedByActivityId(Guid activityId, AccessLevel minimumAccessLevel = AccessLevel.Reader)
        {
            try
            {
                var item = Backend.Activities.GetSingleActivity(activityId);

                return Backend.Feeds.GetFeedFilter(item.To.FeedFilterId, minimumAccessLevel);
            }
            catch (NotFoundPulseException e) { Abort.NotFound(); }
            catch (ForbiddenPulseException e) { Abort.Forbidden(); }
            catch (AccessDeniedPulseException e) { Abort.AccessDenied(); }
            Abort.NotFound();
            return null;
        }

        /// <summary>
        /// The only vote strings that voteToInt accepts.
        /// </summary>
        public static class VoteType
        {
            public const string Up = "up";
            public const string Down = "down";
            public const string None = "none";
        }

        /// <summary>
        /// Only the sign counts: 5 gives up, -2 gives down, 0 gives none.
        /// </summary>
        private string voteToString(int vote)
        {
            if (vote > 0)
            {
                return VoteType.Up;
            }
            if (vote < 0)
            {
                return VoteType.Down;
            }
            return VoteType.None;
        }

        /// <summary>
        /// Comparison ignores case with invariant culture, so UP gives 1. Null or any other text
        /// matches nothing and throws the CreateException result.
        /// </summary>
        private int voteToInt(string vote)
        {
            if (String.Equals(VoteType.Up, vote, StringComparison.InvariantCultureIgnoreCase))
            {
                return 1;
            }
            if (String.Equals(VoteType.Down, vote, StringComparison.InvariantCultureIgnoreCase))
            {
                return -1;
            }
            if (String.Equals(VoteType.None, vote, StringComparison.InvariantCultureIgnoreCase))
            {
                return 0;
            }
            throw CreateException(String.Format("Vote is not valid. Vote must be '{0}', '{1}', or '{2}'.", VoteType.Up, VoteType.Down, VoteType.None));
        }

        private string createUrl(string relative)
        {
            var contentType = RestOperationContext.Current.Request.Headers[@"Accept"];
            var baseUri = RestOperationContext.Current.BaseUrl.ToString();

            if (contentType != null && contentType.Contains(@"+v4"))
            {
                if (contentType != null && contentType.Contains(@"+api"))
                {
                    baseUri = "api://streams";
                }
                else
                {
                    baseUri = "/streams";
                }
            }
            return baseUri + relative;
        }

        /// <summary>
        /// Read once when the type initializes, from the ImageCacheLocation registry value; it is
        /// null if the key or the value is absent.
        /// </summary>
        static readonly string _imageCacheFolder = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Nordetra\Pulse", @"ImageCacheLocation", null);

        /// <summary>
        /// The id is the account FeedId, and active is the inverse of Disabled. The avatar and
        /// profile URLs are FeedId paths built through createUrl.
        /// </summary>
        UserInfo createUserInfo(UserAccount u)
        {
            return new UserInfo(u.FeedId.ToString(), u.FirstName, u.LastName, u.Title, u.Location, u.Department, createUrl("/" + u.FeedId + "/avatar"), u.EmailAddress, u.Phone, u.Cell, createUrl("/" + u.FeedId), !u.Disabled);
        }

        /// <summary>
        /// The same as createUserInfo except that the id is the account Id, not the FeedId; the
        /// URLs still use FeedId.
        /// </summary>
        UserInfo createAssignedUserInfo(UserAccount u)
        {
            return new UserInfo(u.Id.ToString(), u.FirstName, u.LastName, u.Title, u.Location, u.Department, createUrl("/" + u.FeedId + "/avatar"), u.EmailAddress, u.Phone, u.Cell, createUrl("/" + u.FeedId), !u.Disabled);
        }

        /// <summary>
        /// Builds a new PrincipalAccess from the Principal and Level of the one given.
        /// </summary>
        private static PrincipalAccess translatePrincipalAccess(PrincipalAccess x)
        {
            return new PrincipalAccess(x.Principal, x.Level);
        }
        #endregion

        #region Locks
        /// <summary>
        /// Static, so one lock of each kind is shared by every StreamService instance in the
        /// process.
        /// </summary>
        private static object _imageLock = new object();
        private static object _videoLock = new object();
        private static object _fileLock = new object();

        #endregion
        
    }
}
