using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace QUALARA.EasyCreator.Extensions
{
    /// <summary>
    /// Tag, slug, excerpt and image helpers shared by the blog list, the layout editor and the
    /// social composer. Tags are stored on a story as one raw string, joined with ", ".
    /// </summary>
    public static class BlogTextExtensions
    {
        private static readonly Regex ImgSrc = new(@"<img\b[^>]*?\bsrc\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex CssUrl = new(@"url\(\s*[""']?([^""')]+)[""']?\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Blocks = new(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex Tags = new(@"<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
        private static readonly Regex DivTags = new(@"<div\b[^>]*>|</div\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex LocBlock = new(@"\bclass\s*=\s*[""'][^""']*(?<![\w-])ec-loc(?![\w-])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex LangVariant = new(@"\bdata-ec-lang\s*=", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Splits the raw tag string at commas, semicolons and line breaks; null gives no tags, and
        /// the same tag in another case is kept once.
        /// </summary>
        public static string[] ParseTags(this string tags)
        {
            if (string.IsNullOrWhiteSpace(tags)) return Array.Empty<string>();
            return tags.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Lower-case URL slug of a tag: letters and digits kept (accents dropped), every other run
        /// of characters becomes one hyphen, e.g. "Summer Sale!" gives "summer-sale".
        /// </summary>
        public static string SlugifyTag(this string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return string.Empty;
            var sb = new StringBuilder();
            foreach (var c in tag.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
                else if (c == 'ß') sb.Append("ss");
                else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            }
            return sb.ToString().Trim('-');
        }

        /// <summary>
        /// The stored excerpt when there is one; otherwise the text of the HTML as a visitor sees it
        /// without a language class (of each .ec-loc block its first language only), cut at a word
        /// boundary to maxLength with an ellipsis. Null when neither has text.
        /// </summary>
        public static string GetExcerptOrAuto(this string excerpt, string html, int maxLength = 200)
        {
            if (!string.IsNullOrWhiteSpace(excerpt)) return excerpt.Trim();
            if (string.IsNullOrWhiteSpace(html)) return null;

            var text = Spaces.Replace(WebUtility.HtmlDecode(Tags.Replace(Blocks.Replace(FirstLanguageOnly(html), " "), " ")), " ").Trim();
            if (text.Length == 0) return null;
            if (text.Length <= maxLength) return text;

            var cut = text.LastIndexOf(' ', Math.Max(0, maxLength - 1));
            return (cut > maxLength / 2 ? text.Substring(0, cut) : text.Substring(0, maxLength)).TrimEnd() + "…";
        }

        /// <summary>
        /// Drops every data-ec-lang variant of an .ec-loc block but its first, the one the
        /// composer's CSS shows by default.
        /// </summary>
        private static string FirstLanguageOnly(string html)
        {
            var sb = new StringBuilder(html.Length);
            var isLoc = new List<bool>();   // per open div: whether it is an .ec-loc block
            var variants = new List<int>(); // per open div: language variants met directly inside
            var skipFrom = -1;              // depth of the variant being dropped
            var pos = 0;
            foreach (Match m in DivTags.Matches(html))
            {
                if (skipFrom < 0) sb.Append(html, pos, m.Index - pos);
                pos = m.Index + m.Length;
                if (m.Value[1] == '/')
                {
                    if (isLoc.Count > 0) { isLoc.RemoveAt(isLoc.Count - 1); variants.RemoveAt(variants.Count - 1); }
                    if (skipFrom < 0) sb.Append(m.Value);
                    else if (isLoc.Count == skipFrom) skipFrom = -1;
                    continue;
                }
                if (skipFrom < 0 && isLoc.Count > 0 && isLoc[^1] && LangVariant.IsMatch(m.Value) && variants[^1]++ > 0)
                    skipFrom = isLoc.Count;
                isLoc.Add(LocBlock.IsMatch(m.Value));
                variants.Add(0);
                if (skipFrom < 0) sb.Append(m.Value);
            }
            if (skipFrom < 0) sb.Append(html, pos, html.Length - pos);
            return sb.ToString();
        }

        /// <summary>
        /// The first &lt;img src&gt; of the HTML, else the first url(...) in the HTML or the CSS;
        /// null when there is none.
        /// </summary>
        public static string ExtractFirstImageUrl(string html, string css)
        {
            var img = ImgSrc.Match(html ?? string.Empty);
            if (img.Success) return WebUtility.HtmlDecode(img.Groups[1].Value.Trim());

            var url = CssUrl.Match((html ?? string.Empty) + "\n" + (css ?? string.Empty));
            return url.Success ? WebUtility.HtmlDecode(url.Groups[1].Value.Trim()) : null;
        }

        /// <summary>
        /// Keeps the items that carry a tag whose slug equals the given slug (case-insensitive).
        /// </summary>
        public static IEnumerable<T> FilterByTag<T>(this IEnumerable<T> source, Func<T, string> tagsSelector, string tag)
        {
            var slug = tag.SlugifyTag();
            return source.Where(x => tagsSelector(x).ParseTags().Any(t => t.SlugifyTag().Equals(slug, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
