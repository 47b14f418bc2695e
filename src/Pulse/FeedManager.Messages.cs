using System;
using System.Collections.Generic;

namespace Pulse
{
    /// <summary>
    /// Direct messages.
    /// </summary>
    public partial class FeedManager
    {
        public Conversation GetConversation(Guid conversationId)
        {
            throw new NotImplementedException();
        }

        public Conversation GetConversation(IEnumerable<Account> members, bool create)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<Conversation> ListConversations(bool unreadOnly)
        {
            throw new NotImplementedException();
        }

        public void CreateDirectMessage(Guid conversationId, string text, IEnumerable<Guid> attachments, string via)
        {
            throw new NotImplementedException();
        }

        public List<DirectMessageItem> ListDirectMessages(Guid conversationId, long? before, long? after, int pageSize)
        {
            throw new NotImplementedException();
        }

        public List<DirectMessageItem> FindDirectMessages(string phrase, Guid conversationId, long? before, long? after, int pageSize)
        {
            throw new NotImplementedException();
        }

        public List<DirectMessageItem> FindDirectMessages(string phrase, long? before, long? after, int pageSize)
        {
            throw new NotImplementedException();
        }

        public void UpdateLastReadMessage(Conversation conversation, long sequence)
        {
            throw new NotImplementedException();
        }

        public void HideMessages(Conversation conversation, long sequence)
        {
            throw new NotImplementedException();
        }
    }
}
