/*
 * Replaces Bootstrap icon font tags in HTML with inline SVG taken from a sprite embedded in the
 * assembly. On first use, EnsureLoaded reads the resource whose name ends in
 * bootstrap-icons-all.svg and caches each symbol's id, viewBox and inner markup in a static
 * dictionary shared by every instance. InlineIcons finds empty i or span elements and looks for a
 * bi- class token that names a cached icon. It swaps each such element for an svg that keeps the
 * same class. If the sprite is missing or unreadable, the cache stays empty and the HTML is
 * returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace QUALARA.EasyCreator.Services.Icons
{
    /// <inheritdoc />
    public class BootstrapIconInliner : IBootstrapIconInliner
    {
        private static readonly object _lock = new object();
        private static readonly Regex _symbolRx = new Regex(@"<symbol\b([^>]*)>(.*?)</symbol>", RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex _idRx = new Regex(@"\bid=""([^""]+)""", RegexOptions.Compiled);
        private static readonly Regex _vbRx = new Regex(@"\bviewBox=""([^""]*)""", RegexOptions.Compiled);
        /// <summary>
        /// Only self-closing tags or tags whose content is whitespace match, and \1 makes the
        /// closing tag name match the opening one, so an i or span with text inside is left alone.
        /// </summary>
        private static readonly Regex _iconTagRx = new Regex(@"<(i|span)\b([^>]*?)(?:/>|>\s*</\1>)", RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex _classRx = new Regex(@"class\s*=\s*""([^""]*)""", RegexOptions.Compiled);
        private static readonly Regex _biTokenRx = new Regex(@"\bbi-([a-z0-9-]+)\b", RegexOptions.Compiled);

        /// <summary>
        /// A null value means the sprite is not loaded yet; once assigned, the dictionary is only
        /// read.
        /// </summary>
        private static Dictionary<string, (string ViewBox, string Body)> _icons;

        private static void EnsureLoaded()
        {
            // The first check skips the lock after loading, and the second check, inside the lock,
            // stops a waiting thread from loading the sprite a second time.
            if (_icons != null)
                return;
            lock (_lock)
            {
                if (_icons != null)
                    return;
                var dict = new Dictionary<string, (string ViewBox, string Body)>(StringComparer.Ordinal);
                try
                {
                    var asm = typeof(BootstrapIconInliner).Assembly;
                    // The first resource name with this case-insensitive suffix is used, and with
                    // none the cache ends up empty.
                    var resName = Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith("bootstrap-icons-all.svg", StringComparison.OrdinalIgnoreCase));
                    if (resName != null)
                    {
                        using (var stream = asm.GetManifestResourceStream(resName))
                        using (var sr = new StreamReader(stream))
                        {
                            var sprite = sr.ReadToEnd();
                            foreach (Match m in _symbolRx.Matches(sprite))
                            {
                                var attrs = m.Groups[1].Value;
                                var idM = _idRx.Match(attrs);
                                if (!idM.Success)
                                    continue;
                                var vbM = _vbRx.Match(attrs);
                                // A symbol without a viewBox gets "0 0 16 16", and for a duplicate
                                // id the later symbol overwrites the earlier one.
                                dict[idM.Groups[1].Value] = (vbM.Success ? vbM.Groups[1].Value : "0 0 16 16", m.Groups[2].Value);
                            }
                        }
                    }
                }
                catch
                {
                    // Fail-open: swallow any error so a bad sprite never breaks page rendering
                }
                // The dictionary is assigned even after a failure, so a failed load is not retried
                // and later calls see an empty cache.
                _icons = dict;
            }
        }

        public string InlineIcons(string html)
        {
            if (string.IsNullOrEmpty(html) || html.IndexOf("bi-", StringComparison.Ordinal) < 0)
                return html;
            EnsureLoaded();
            if (_icons.Count == 0)
                return html;

            return _iconTagRx.Replace(html, m => {
                var attrM = _classRx.Match(m.Groups[2].Value);
                if (!attrM.Success)
                    return m.Value;
                var classAttr = attrM.Groups[1].Value;
                if (classAttr.IndexOf("bi-", StringComparison.Ordinal) < 0)
                    return m.Value;
                // extract the full icon name, e.g. "chevron-right" from class "bi bi-chevron-right"
                string iconName = null;
                // The first token that names a known icon wins, so the class "bi bi-nope bi-star"
                // renders star, and the bare "bi" token never matches because it lacks the hyphen.
                foreach (Match t in _biTokenRx.Matches(classAttr))
                {
                    if (_icons.ContainsKey(t.Groups[1].Value))
                    {
                        iconName = t.Groups[1].Value;
                        break;
                    }
                }
                if (iconName == null)
                    return m.Value;
                var (viewBox, body) = _icons[iconName];
                // preserve the class attribute so CSS selectors still match
                var sb = new StringBuilder(body.Length + 200);
                // Only the class attribute carries over, HTML-encoded, while the viewBox and body
                // are inserted as the sprite gives them. The 1em size and currentColor fill make
                // the icon scale and color with the surrounding text.
                sb.Append("<svg class=\"").Append(WebUtility.HtmlEncode(classAttr)).Append('"')
                  .Append(" viewBox=\"").Append(viewBox).Append('"')
                  .Append(" width=\"1em\" height=\"1em\" fill=\"currentColor\" aria-hidden=\"true\" focusable=\"false\"")
                  .Append(" style=\"vertical-align:-.125em\" xmlns=\"http://www.w3.org/2000/svg\">")
                  .Append(body)
                  .Append("</svg>");
                return sb.ToString();
            });
        }
    }
}
