/*
 * Text helpers for rendering user content: Linkify wraps web addresses in anchors, and HtmlRemoval
 * deletes tags with a single scan of the characters. Both return null for null input.
 */
using System;
using System.Text.RegularExpressions;

namespace Pulse.Text
{
    public static class Linkify
    {
        /// <summary>
        /// The text with each http(s) or www. address made a link.
        /// </summary>
        public static string Html(string text)
        {
            return text == null ? null : Regex.Replace(text, @"\b(https?://|www\.)[^\s<>""]+[^\s<>"".,;:!?)]", x =>
                "<a href=\"" + (x.Value.StartsWith("www.") ? "http://" : "") + x.Value + "\">" + x.Value + "</a>");
        }
    }

    public static class HtmlRemoval
    {
        /// <summary>
        /// The text without its tags.
        /// </summary>
        public static string StripTagsCharArray(string html)
        {
            if (html == null)
                return null;
            var text = new char[html.Length];
            int length = 0;
            bool inTag = false;
            foreach (char c in html)
            {
                // A '>' outside a tag is kept, so "1 > 0" stays as it is, while an unclosed '<'
                // drops all the text after it; "a<b>c" gives "ac".
                if (c == '<')
                    inTag = true;
                else if (c == '>' && inTag)
                    inTag = false;
                else if (!inTag)
                    text[length++] = c;
            }
            return new string(text, 0, length);
        }
    }
}
