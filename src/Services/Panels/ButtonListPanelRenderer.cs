using System.Globalization;
using System.Text;
using QUALARA.EasyCreator.Services.Layout;
using Smartstore;

namespace QUALARA.EasyCreator.Services.Panels
{
    /// <summary>
    /// buttonlist: rendert den ersten sichtbaren Knopf der Liste mittig.
    /// </summary>
    public class ButtonListPanelRenderer : IPanelRenderer
    {
        public IEnumerable<string> PanelTypes => new[] { "buttonlist" };

        public Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
        {
            // Nur der ERSTE (sichtbare) Knopf zählt; leere Leiche von alten Editierständen ignorieren.
            var b = node?.Content?.Buttons?.FirstOrDefault(x => x != null && (!string.IsNullOrWhiteSpace(x.Label) || !string.IsNullOrWhiteSpace(x.Href)));
            if (b == null)
                return Task.FromResult(string.Empty);

            return Task.FromResult(BuildButtonHtml(b, PanelMarkup.Attr(b.Label)));
        }

        /// <summary>Ein Knopf als wrap-sicherer Block (Eigenfarben über Inline-Style, defensiv gegen CSS), mittig; der Querwechsel ist rein CSS per Container-Query (.ec-btn-panel).</summary>
        public static string BuildButtonHtml(ButtonItem b, string innerLabelHtml)
        {
            if (b == null)
                return string.Empty;
            return $"<div class=\"ec-btn-panel\">{BuildButtonAnchor(b, innerLabelHtml)}</div>";
        }

        /// <summary>
        /// Der reine Knopf als <c>&lt;a&gt;</c> (kein umschließender `ec-btn-panel`-Wrap) für Komposition
        /// in andere Props (z. B. <see cref="AddToCartPanelRenderer"/>).
        /// Dieselben Inline-Style-Regeln wie <see cref="BuildButtonHtml"/> — Eigenfarben/Größen/Schriftart
        /// kommen immer aus dem Knopf-Datenmodell, nie aus dem CSS.
        /// </summary>
        public static string BuildButtonAnchor(ButtonItem b, string innerLabelHtml)
        {
            if (b == null)
                return string.Empty;

            // NormalizeUrl can add a scheme, and the result is attribute-encoded before output.
            var href = NormalizeUrl(b.Href);
            var inline = BuildColorStyle(b) + BuildSizeStyle(b) + BuildFontStyle(b);
            // Die Inline-Farben liegen hinter !important (EasyCreator.css .ec-btn) — gegen fremde Markup-/Theme-Regeln.
            var sb = new StringBuilder("<a class=\"")
                .Append(PanelMarkup.ButtonClass(b.Style)).Append(" btn-lg ec-btn\"");
            if (inline.Length > 0)
                sb.Append(" style=\"").Append(inline).Append('"');
            if (b.NewTab)
                sb.Append(" target=\"_blank\" rel=\"noopener noreferrer\"");
            sb.Append(" href=\"").Append(PanelMarkup.Attr(href)).Append("\">")
                .Append(innerLabelHtml).Append("</a>");
            return sb.ToString();
        }

        // Fehlendes Schema ⇒ vorangestelltes https://
        private static string NormalizeUrl(string href)
        {
            if (string.IsNullOrWhiteSpace(href))
                return "#";
            var t = href.Trim();
            var lower = t.ToLowerInvariant();
            if (lower.StartsWith("http://") || lower.StartsWith("https://") || lower.StartsWith("mailto:") ||
                lower.StartsWith("tel:") || t.StartsWith("/") || t.StartsWith("#") || t.StartsWith("//"))
                return t;
            return "https://" + t;
        }

        private static string BuildColorStyle(ButtonItem b)
        {
            var parts = new StringBuilder();
            // background-/border-color auch im Auto-Modus: überstimmt die variant-Klasse (!important
            // hinter der Theme-Klasse, EasyCreator.css .ec-btn) — das Primärgrün war im CMS nicht änderbar
            if (b.UseBgColor && IsHexColor(b.BgColor))
                parts.Append("background-color:").Append(b.BgColor)
                    .Append(";border-color:").Append(b.BgColor).Append(';');
            if (b.UseBorderColor && IsHexColor(b.BorderColor))
                parts.Append("border-color:").Append(b.BorderColor).Append(';');
            if (b.UseTextColor && IsHexColor(b.TextColor))
                parts.Append("color:").Append(b.TextColor).Append(';');
            return parts.ToString();
        }

        private static string BuildSizeStyle(ButtonItem b)
        {
            var inv = CultureInfo.InvariantCulture;
            var parts = new StringBuilder();
            // Only positive values are emitted, and max-width:100% stops a fixed width from
            // overflowing a narrow cell.
            if (b.WidthPx is > 0)
                parts.Append("width:").Append(b.WidthPx.Value.ToString(inv)).Append("px;max-width:100%;min-width:0;box-sizing:border-box;");
            if (b.HeightPx is > 0)
                parts.Append("height:").Append(b.HeightPx.Value.ToString(inv)).Append("px;")
                    // Inhalt vertikal zentrieren, falls der Rahmen höher als die Zeile ist
                    .Append("display:inline-flex;align-items:center;justify-content:center;");
            return parts.ToString();
        }

        private static string BuildFontStyle(ButtonItem b)
        {
            var parts = new StringBuilder();
            var em = SizeRem(b.FontSize);
            if (em != null)
                parts.Append("font-size:").Append(em).Append(';');
            var stack = TextBlockFonts.Stack(b.FontFamily);
            if (stack != null)
                parts.Append("font-family:").Append(stack).Append(';');
            return parts.ToString();
        }

        // XS–XXL → absolute rem-Staffelung (Spanne xs→xxl), unabhängig von der Elternschrift
        private static string SizeRem(string size)
        {
            // Unknown or empty sizes return null, so no font-size is emitted and the theme size
            // applies.
            switch ((size ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "XS": return "0.75rem";
                case "S": return "0.9rem";
                case "M": return "1.1rem";
                case "L": return "1.6rem";
                case "XL": return "2.25rem";
                case "XXL": return "3rem";
                default: return null;
            }
        }

        /// <summary>
        /// Accepts only the "#RRGGBB" form, for example "#1a2B3c". Short forms and named colours
        /// are rejected, so the colour never reaches the style attribute.
        /// </summary>
        private static bool IsHexColor(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;
            s = s.Trim();
            if (s.Length != 7 || s[0] != '#')
                return false;
            for (var i = 1; i < 7; i++)
                if (!Uri.IsHexDigit(s[i]))
                    return false;
            return true;
        }
    }
}
