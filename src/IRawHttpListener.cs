/*
 * Defines a WCF contract that passes raw messages to one catch-all operation, plus an
 * authentication-requirement enum.
 */
#region Using Clause

using System;


using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

#endregion

namespace Pulse.Services
{
    public enum AuthenticationRequirement
    {
        Required,
        None
    }
    [ServiceContract]
    public interface IRawHttpListener
    {
        /// <summary>
        /// The wildcard action and reply action route every otherwise unmatched request here.
        /// </summary>
        [OperationContract(Action = "*", ReplyAction = "*")]
        Message Request(Message request);
    }
}
