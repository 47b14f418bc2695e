/*
 * Abstract base that maps an incoming WCF Message to a reply Message.
 */
using System.ServiceModel.Channels;

namespace Pulse.Services.Rest
{
    public abstract class OperationInvoker
    {
        public abstract Message Invoke(Message message);
    }
}
