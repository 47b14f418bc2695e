using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pulse
{
    /// <summary>
    /// Finds the mentions in a text: a stream's or activity's URL in square brackets, as the
    /// rich-text rewriting leaves them.
    /// </summary>
    public class TextMentionsParser
    {
        static readonly Regex mentionExpression = new Regex(@"\[[a-z]+://[^\[\]\s]+\]", RegexOptions.IgnoreCase);

        /// <summary>
        /// The mentions resolved, in the order of the text, leaving out those that resolve to null.
        /// </summary>
        public IEnumerable<T> GetMentions<T>(string text, Func<string, T> resolve) where T : class
        {
            return GetMentions(text).Select(x => resolve(x.Text)).Where(x => x != null).ToList();
        }

        public IEnumerable<TextMention> GetMentions(string text)
        {
            return text == null ? new TextMention[0] : mentionExpression.Matches(text).Cast<Match>().Select(x => new TextMention { Text = x.Value }).ToList();
        }

        /// <summary>
        /// The ids in the mention's path, after "streams/": the stream's, then an activity's.
        /// </summary>
        static Guid[] idsOf(string mention)
        {
            Uri url;
            if (!Uri.TryCreate(mention.Trim('[', ']'), UriKind.Absolute, out url))
                return new Guid[0];
            var segments = url.AbsolutePath.Split('/').SkipWhile(x => !string.Equals(x, "streams", StringComparison.OrdinalIgnoreCase)).Skip(1).ToArray();
            Guid id;
            return segments.Where(x => Guid.TryParse(x, out id)).Select(Guid.Parse).ToArray();
        }

        /// <summary>
        /// The user whose stream the mention names, or null.
        /// </summary>
        public static UserAccount GetUserAccount(string mention, AccountManager accounts, bool checkAccess = false)
        {
            var ids = idsOf(mention);
            return ids.Length == 1 ? accounts.GetAccountByFeed(ids[0]) as UserAccount : null;
        }

        /// <summary>
        /// The page whose stream the mention names, or null (also when the caller may not read it
        /// and checkAccess is set).
        /// </summary>
        public static PageSummary GetPage(string mention, FeedManager feeds, bool checkAccess)
        {
            var ids = idsOf(mention);
            var page = ids.Length == 1 ? feeds.GetPageByFeedId(ids[0]) : null;
            return page == null || (checkAccess && !feeds.CanAccess(AccessLevel.Read, page)) ? null : page;
        }

        /// <summary>
        /// The shared file the mention names (a stream's activity), or null.
        /// </summary>
        public static ShareFileActivity GetShareFileActivity(string mention, ActivityManager activities, bool checkAccess)
        {
            var ids = idsOf(mention);
            if (ids.Length != 2)
                return null;
            try
            {
                return activities.GetSingleActivity(ids[1], true, checkAccess) as ShareFileActivity;
            }
            catch (PulseException)
            {
                return null;
            }
        }
    }

    public class TextMention
    {
        public string Text { get; set; }
    }
}
