using System.Text.RegularExpressions;
using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Domain;
using Ganss.Xss;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;

namespace QUALARA.EasyCreator.Services
{
    public class EasyStoryRenderer : IEasyStoryRenderer
    {
        private readonly SmartDbContext _db;
        private readonly EasyCreatorSettings _settings;
        private readonly ILanguageService _languageService;
        private HtmlSanitizer _htmlSanitizer;

        private static readonly Regex _styleBlockRx = new(
            @"<style\b[^>]*>[\s\S]*?</style\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public EasyStoryRenderer(SmartDbContext db, EasyCreatorSettings settings, ILanguageService languageService)
        {
            _db = db;
            _settings = settings;
            _languageService = languageService;
        }

        public bool HtmlSanitizingEnabled => _settings.SanitizeHtmlContent;

        public string SanitizeHtml(string rawHtml)
        {
            if (string.IsNullOrEmpty(rawHtml)) return string.Empty;
            if (!_settings.SanitizeHtmlContent) return rawHtml;

            // HtmlSanitizer strips <style> and <link> elements outright (even
            // with the tags explicitly allowed), so lift every embedded style
            // block out, run it through CSS sanitizing, and re-insert it after.
            List<string> styleBlocks = null;
            // Each style block is replaced by an indexed marker element like
            // <span data-crsstyleblock="0"></span> that the HTML sanitizer keeps, then swapped back
            // for its CSS-sanitized copy. Typed as text or standing in an attribute value, the
            // marker comes out of the sanitizer escaped, so only a real element is swapped.
            var withoutStyles = _styleBlockRx.Replace(rawHtml, m =>
            {
                (styleBlocks ??= new List<string>()).Add(
                    "<style>" + this.SanitizeCss(ExtractStyleInner(m.Value)) + "</style>");
                return StyleMarker(styleBlocks.Count - 1);
            });

            var sanitized = GetSanitizer().Sanitize(withoutStyles);
            if (styleBlocks != null)
            {
                for (var i = 0; i < styleBlocks.Count; i++)
                {
                    sanitized = sanitized.Replace(StyleMarker(i), styleBlocks[i]);
                }
            }
            return sanitized;
        }

        private static string StyleMarker(int index) => "<span data-crsstyleblock=\"" + index + "\"></span>";

        private static string ExtractStyleInner(string styleTag)
        {
            var open = styleTag.IndexOf('>');
            // LastIndexOf picks the closing tag, since the regex match ends with exactly one.
            var close = styleTag.LastIndexOf("</style", StringComparison.OrdinalIgnoreCase);
            if (open < 0 || close <= open) return string.Empty;
            return styleTag.Substring(open + 1, close - open - 1);
        }

        private HtmlSanitizer GetSanitizer()
        {
            // The sanitizer is built lazily once per renderer instance and reused.
            if (_htmlSanitizer != null)
            {
                return _htmlSanitizer;
            }
            var s = new HtmlSanitizer();
            s.AllowDataAttributes = true;
            // Allow ids + class + style so designers can preserve their class structure
            s.AllowedAttributes.Add("id");
            s.AllowedAttributes.Add("class");
            s.AllowedAttributes.Add("style");

            // The sanitizer only lets allow-listed CSS properties survive per
            // property (everything else is dropped!), so modern page-builder
            // properties must be explicitly allowed.
            foreach (var prop in new[]
            {
                "aspect-ratio", "gap", "row-gap", "column-gap",
                "grid", "grid-area", "grid-auto-columns", "grid-auto-flow", "grid-auto-rows",
                "grid-column", "grid-row", "grid-template-columns", "grid-template-rows",
                "place-items", "place-content", "place-self",
                "justify-items", "justify-self",
                "align-items", "align-self", "align-content", "justify-content",
                "clip-path", "backdrop-filter", "filter", "mix-blend-mode",
                "object-fit", "object-position", "isolation", "will-change", "contain",
                "pointer-events", "scroll-behavior", "overscroll-behavior",
                "scroll-snap-type", "scroll-snap-align", "inset", "translate", "rotate", "scale",
            })
            {
                s.AllowedCssProperties.Add(prop);
            }

            // Allow safe embed/VoD patterns used by the Studio: iframe (YouTube/
            // Vimeo/Google Maps), picture/source (responsive WebP), figure/
            // figcaption, video, button. A reasonable iframe allowlist is done
            // via custom FilterUrl function below.
            foreach (var tag in new[] { "iframe", "picture", "source", "figure", "figcaption", "video", "button" })
            {
                s.AllowedTags.Add(tag);
            }
            foreach (var attr in new[]
            {
                "aria-label", "target", "rel", "srcset", "sizes", "loading", "allow",
                "allowfullscreen", "frameborder", "controls", "preload", "autoplay",
                "muted", "loop", "poster", "type", "download",
            })
            {
                s.AllowedAttributes.Add(attr);
            }
            // iframe src allowlist
            s.FilterUrl += (sender, args) =>
            {
                if (args.OriginalUrl == null) return;
                var url = args.OriginalUrl.ToString();
                // Applies to iframe sources, and to any URL containing "/iframe"; all other URLs
                // keep the sanitizer's default handling.
                if (url.Contains("/iframe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(args.Tag?.TagName, "iframe", StringComparison.OrdinalIgnoreCase))
                {
                    var allowed =
                        url.StartsWith("/easycreator/frameproxy?", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("https://www.youtube.com/embed/", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("https://www.youtube-nocookie.com/embed/", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("https://player.vimeo.com/video/", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("https://www.google.com/maps", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("https://maps.google.com/maps", StringComparison.OrdinalIgnoreCase);
                    // An empty SanitizedUrl drops the attribute value, so non-allowlisted embeds
                    // lose their source.
                    if (!allowed) args.SanitizedUrl = string.Empty;
                }
            };
            _htmlSanitizer = s;

            return s;
        }

        public string SanitizeCss(string rawCss)
        {
            if (string.IsNullOrEmpty(rawCss)) return string.Empty;
            // Minimal filter: remove @import (could load external stylesheets),
            // and guard against common exploit vectors; but allow @keyframes.
            var s = Regex.Replace(rawCss, @"@import[^;]*;", string.Empty, RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"@charset[^;]*;", string.Empty, RegexOptions.IgnoreCase);
            //  js-injection cover
            s = Regex.Replace(s, @"expression\s*\(", "/*blocked*/", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"javascript\s*:", "blocked:", RegexOptions.IgnoreCase);
            return s;
        }

        /// <summary>
        /// Returns the pre-built HTML+CSS; embedded map URLs get the language's
        /// hl parameter when they don't carry one yet.
        /// </summary>
        public async Task<(string Html, string Css)> BuildHtmlAsync(int storyId, int languageId, CancellationToken ct = default)
        {
            var story = await _db.QualaraEasyCreatorStories().AsNoTracking().FirstOrDefaultAsync(s => s.Id == storyId, ct);
            if (story == null)
            {
                return (string.Empty, string.Empty);
            }

	            var html = story.HtmlCache ?? string.Empty;
            // Language hints are applied at read time, so the shared HtmlCache stays
            // language-neutral.
            html = ApplyMapLanguage(html, languageId);

            return (html, story.CssCache ?? string.Empty);
        }

        private string ApplyMapLanguage(string html, int languageId)
        {
            if (languageId <= 0 || string.IsNullOrEmpty(html)) return html;
            // Only embed-style map URLs are touched; if "hl=" appears anywhere in the HTML, no map
            // gets a language, even ones lacking it.
            if (!html.Contains("output=embed", StringComparison.OrdinalIgnoreCase)) return html;
            if (html.Contains("hl=", StringComparison.OrdinalIgnoreCase)) return html;

            var lang = _languageService.GetAllLanguages(true).FirstOrDefault(x => x.Id == languageId);
            if (lang == null || string.IsNullOrWhiteSpace(lang.UniqueSeoCode)) return html;

            // Inject hl= query param for the current language
            return html.Replace("output=embed", "hl=" + lang.UniqueSeoCode + "&amp;output=embed");
        }
    }
}
