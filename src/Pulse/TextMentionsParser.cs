using System;
using System.Collections.Generic;

namespace Pulse
{
    /// <summary>
    /// Finds the mentions ([&lt;url&gt;] tokens) in a text.
    /// </summary>
    public class TextMentionsParser
    {
        public IEnumerable<T> GetMentions<T>(string text, Func<string, T> resolve)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<TextMention> GetMentions(string text)
        {
            throw new NotImplementedException();
        }

        public static UserAccount GetUserAccount(string mention, AccountManager accounts, bool checkAccess = false)
        {
            throw new NotImplementedException();
        }

        public static PageSummary GetPage(string mention, FeedManager feeds, bool checkAccess)
        {
            throw new NotImplementedException();
        }

        public static ShareFileActivity GetShareFileActivity(string mention, ActivityManager activities, bool checkAccess)
        {
            throw new NotImplementedException();
        }
    }

    public class TextMention
    {
        public string Text { get; set; }
    }
}
