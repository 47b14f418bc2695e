using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Direct messages: conversations between a few accounts, each member with its own read and
    /// hidden marks.
    /// </summary>
    public partial class FeedManager
    {
        /// <summary>
        /// The stored conversation; null when missing, Forbidden when the caller is not a member.
        /// </summary>
        ConversationRow conversationRow(Guid conversationId)
        {
            ConversationRow row;
            if (!_database.Conversations.TryGetValue(conversationId, out row))
                return null;
            if (!row.Members.ContainsKey(caller.Id))
                throw new ForbiddenPulseException();
            return row;
        }

        /// <summary>
        /// The conversation as the caller sees it.
        /// </summary>
        Conversation conversationOf(ConversationRow row)
        {
            var mark = row.Members[caller.Id];
            var messages = visible(row).ToList();
            var last = messages.LastOrDefault();
            var accounts = new AccountManager(_database);
            return new Conversation
            {
                Id = row.Id,
                PageId = row.PageId,
                Members = row.Members.Keys.Select(x => accounts.GetAccount(x)).Where(x => x != null).ToList(),
                ReadMessages = messages.Count(x => x.Sequence <= mark.LastRead),
                UnreadMessages = messages.Count(x => x.Sequence > mark.LastRead && x.From.Id != caller.Id),
                LastMessageText = last == null ? null : last.Text,
                LastMessageSequence = last == null ? 0 : last.Sequence,
                LastMessagePostedUtc = last == null ? (DateTime?)null : last.PostedUtc
            };
        }

        public Conversation GetConversation(Guid conversationId)
        {
            lock (_database.SyncRoot)
            {
                var row = conversationRow(conversationId);
                return row == null ? null : conversationOf(row);
            }
        }

        /// <summary>
        /// The conversation of exactly the caller and the members, made if missing and create.
        /// </summary>
        public Conversation GetConversation(IEnumerable<Account> members, bool create)
        {
            lock (_database.SyncRoot)
            {
                var ids = new HashSet<Guid>(members.Select(x => x.Id)) { caller.Id };
                var row = _database.Conversations.Values.FirstOrDefault(x => x.PageId == null && x.Members.Count == ids.Count && ids.All(x.Members.ContainsKey));
                if (row == null)
                {
                    if (!create)
                        return null;
                    row = new ConversationRow { Id = Guid.NewGuid(), Members = ids.ToDictionary(x => x, x => new ConversationMark()) };
                    _database.Conversations[row.Id] = row;
                }
                return conversationOf(row);
            }
        }

        /// <summary>
        /// The caller's conversations with a message, newest first.
        /// </summary>
        public IEnumerable<Conversation> ListConversations(bool unreadOnly)
        {
            lock (_database.SyncRoot)
            {
                return _database.Conversations.Values.Where(x => x.Members.ContainsKey(caller.Id)).Select(conversationOf)
                                .Where(x => x.LastMessagePostedUtc != null && (!unreadOnly || x.UnreadMessages > 0))
                                .OrderByDescending(x => x.LastMessageSequence).ToList();
            }
        }

        /// <summary>
        /// The caller's message, with the files attached.
        /// </summary>
        public void CreateDirectMessage(Guid conversationId, string text, IEnumerable<Guid> attachments, string via)
        {
            lock (_database.SyncRoot)
            {
                var row = conversationRow(conversationId);
                var message = new DirectMessageItem
                {
                    Id = Guid.NewGuid(), ConversationId = row.Id, Sequence = ++_database.Sequence, From = Database.Copy(caller), Text = text, PostedUtc = DateTime.UtcNow,
                    Attachments = attachments.Select(x =>
                    {
                        PulseFile file;
                        _database.Files.TryGetValue(x, out file);
                        return new DirectMessageAttachmentItem { Id = x, FileName = file == null ? null : file.Title };
                    }).ToList()
                };
                _database.DirectMessages.Add(message);
                row.Members[caller.Id].LastRead = message.Sequence;
            }
        }

        /// <summary>
        /// A page of the messages the caller has not hidden, oldest first: those after the
        /// sequence, before it, or the newest.
        /// </summary>
        static List<DirectMessageItem> page(IEnumerable<DirectMessageItem> messages, long? before, long? after, int pageSize)
        {
            if (after != null)
                return messages.Where(x => x.Sequence > after).OrderBy(x => x.Sequence).Take(pageSize).ToList();
            return messages.Where(x => before == null || x.Sequence < before).OrderByDescending(x => x.Sequence).Take(pageSize).OrderBy(x => x.Sequence).ToList();
        }

        IEnumerable<DirectMessageItem> visible(ConversationRow row)
        {
            var mark = row.Members[caller.Id];
            return _database.DirectMessages.Where(x => x.ConversationId == row.Id && x.Sequence > mark.HiddenUpTo);
        }

        static bool matches(DirectMessageItem message, string phrase)
        {
            return message.Text != null && message.Text.IndexOf(phrase ?? "", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public List<DirectMessageItem> ListDirectMessages(Guid conversationId, long? before, long? after, int pageSize)
        {
            lock (_database.SyncRoot)
            {
                return page(visible(conversationRow(conversationId)), before, after, pageSize);
            }
        }

        public List<DirectMessageItem> FindDirectMessages(string phrase, Guid conversationId, long? before, long? after, int pageSize)
        {
            lock (_database.SyncRoot)
            {
                return page(visible(conversationRow(conversationId)).Where(x => matches(x, phrase)), before, after, pageSize);
            }
        }

        /// <summary>
        /// The messages with the phrase in all the caller's conversations.
        /// </summary>
        public List<DirectMessageItem> FindDirectMessages(string phrase, long? before, long? after, int pageSize)
        {
            lock (_database.SyncRoot)
            {
                return page(_database.Conversations.Values.Where(x => x.Members.ContainsKey(caller.Id)).SelectMany(visible).Where(x => matches(x, phrase)), before, after, pageSize);
            }
        }

        /// <summary>
        /// The caller has read the messages up to the sequence.
        /// </summary>
        public void UpdateLastReadMessage(Conversation conversation, long sequence)
        {
            lock (_database.SyncRoot)
            {
                conversationRow(conversation.Id).Members[caller.Id].LastRead = sequence;
            }
        }

        /// <summary>
        /// Hides the messages up to the sequence from the caller.
        /// </summary>
        public void HideMessages(Conversation conversation, long sequence)
        {
            lock (_database.SyncRoot)
            {
                conversationRow(conversation.Id).Members[caller.Id].HiddenUpTo = sequence;
            }
        }
    }

    /// <summary>
    /// A conversation's members, each with its marks.
    /// </summary>
    class ConversationRow
    {
        public Guid Id;
        public Guid? PageId;
        public Dictionary<Guid, ConversationMark> Members;
    }

    class ConversationMark
    {
        public long LastRead;
        public long HiddenUpTo;
    }
}
