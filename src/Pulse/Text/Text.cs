using System;

namespace Pulse.Text
{
    public static class Linkify
    {
        public static string Html(string text)
        {
            throw new NotImplementedException();
        }
    }

    public static class HtmlRemoval
    {
        public static string StripTagsCharArray(string html)
        {
            throw new NotImplementedException();
        }
    }
}
