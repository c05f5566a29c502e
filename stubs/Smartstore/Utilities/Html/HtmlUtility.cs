// Stand-in for the host platform (Smartstore): HTML helper functions.
using System.Net;
using System.Text.RegularExpressions;

namespace Smartstore.Utilities.Html
{
    public static class HtmlUtility
    {
        private static readonly Regex _mediaTags = new(@"<\s*(img|iframe|video|audio|object|embed|svg|canvas|picture|input|select|textarea|hr)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _comments = new(@"<!--.*?-->", RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex _tags = new(@"<[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// True when the markup shows nothing: no text after removing tags, comments, entities like &amp;nbsp;
        /// and whitespace, and no media element (img, iframe, video, ...).
        /// </summary>
        public static bool IsEmptyHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return true;

            var withoutComments = _comments.Replace(html, string.Empty);
            if (_mediaTags.IsMatch(withoutComments))
                return false;

            var text = WebUtility.HtmlDecode(_tags.Replace(withoutComments, " "));
            text = text.Replace('\u00A0', ' ').Replace("\u200B", string.Empty);
            return string.IsNullOrWhiteSpace(text);
        }
    }
}
