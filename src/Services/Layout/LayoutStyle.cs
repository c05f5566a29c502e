/*
 * Turns a LayoutNode's style into CSS text and lists which text fields of each panel type can be
 * translated. NodeStyleCss.Build wraps the declarations from StyleInner in a rule for the class
 * ec-n-<id><scope>. When a background URL is given, it also adds a __bg rule for an absolutely
 * placed image or video layer and a rule that lifts the other direct children above it. StyleInner
 * collects declarations in a fixed order, using Dim for lengths, MinHeightDecl for minimum height
 * and Hexa for colours. PanelLocSlots maps panel types to translation keys built from the node id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QUALARA.EasyCreator.Services.Layout
{
    // CSS-Regeln je Node, adressiert ueber die Klasse ec-n-<id>.
    public static class NodeStyleCss
    {
        // CSS-Klasse je Node
        public static string ClassFor(string id, string scope = "") => "ec-n-" + id + (scope ?? string.Empty);

        // Baut den CSS-Block eines Nodes samt optionalem Hintergrund.
        public static (string css, bool hasBg) Build(LayoutNode node, string bgImageUrl, bool isContainer, double autoMinHeightPx = 0, string scope = "", bool bgIsVideo = false, bool bgParallax = false)
        {
            // The scope is appended straight after the id, so id "a1b2" with scope "-t" gives
            // ec-n-a1b2-t, letting one node have several rule sets.
            var cls = ClassFor(node.Id, scope);
            var s = node.Style ?? new NodeStyle();
            // True only for a radius with a positive value, whatever its unit. It only adds
            // overflow:hidden; the returned flag reports just whether a background layer was
            // written.
            bool hasBg = s.BorderRadius?.Value > 0;                // Radius: Inhalt an der Rundung abschneiden
            bool hasBgImg = !string.IsNullOrWhiteSpace(bgImageUrl);
            // baseStage is always true here, so Build gets the stage defaults for min-width and
            // min-height whenever the style sets none.
            var inner = StyleInner(s, isContainer, autoMinHeightPx, true);

            var sb = new StringBuilder();
            sb.Append('.').Append(cls).Append('{');
            if (isContainer || hasBgImg)
            {
                sb.Append("position:relative;");              // Kinder/Hintergrund absolut verankern
            }
            if (inner.Length > 0)
            {
                sb.Append(inner).Append(';');
            }
            // Clips the content at rounded corners and cuts off the taller parallax background
            // layer.
            if (hasBgImg || hasBg)
            {
                sb.Append("overflow:hidden;");
            }
            sb.Append('}');

            if (hasBgImg)
            {            
                // Eigenes Hintergrund-Element hinter dem Inhalt
                var bgSize = SafeKeyword(s.BgImageSize, "cover");
                var bgPos = SafeKeyword(s.BgImagePosition, "center");
                // Opacity defaults to 1 and is printed with two decimals in invariant culture, so
                // 0.5 becomes 0.50.
                var bgOp = (s.BgOpacity ?? 1.0).ToString("0.00", CultureInfo.InvariantCulture);
                // With parallax the layer reaches 240 px beyond the box at top and bottom;
                // otherwise inset:0 makes it exactly fill the box.
                var coverTag = bgParallax ? "top:-240px;left:0;right:0;bottom:-240px;" : "inset:0;";
                // For video, any size other than contain becomes cover, since object-fit has no
                // percentage or auto sizes.
                if (bgIsVideo)
                {
                    // Video statt Bild als Hintergrund
                    var vfit = string.Equals(bgSize, "contain", StringComparison.OrdinalIgnoreCase) ? "contain" : "cover";
                    // The parallax video height adds the same 2 × 240 = 480 px as the overhang, so
                    // it covers the whole layer.
                    var videoTag = bgParallax ? "height:calc(100% + 480px);" : "height:100%;";
                    sb.Append('.').Append(cls).Append("__bg{position:absolute;").Append(coverTag).Append("z-index:0;")
                      .Append("width:100%;").Append(videoTag).Append("object-fit:").Append(vfit).Append(';')
                      .Append("object-position:").Append(bgPos).Append(';')
                      .Append("opacity:").Append(bgOp).Append(";pointer-events:none}");
                }
                else
                {
                    // The URL passes through CssUrl first, so it cannot close the url('...')
                    // wrapper.
                    sb.Append('.').Append(cls).Append("__bg{position:absolute;").Append(coverTag).Append("z-index:0;")
                      .Append("background-image:url('").Append(CssUrl(bgImageUrl)).Append("');")
                      .Append("background-size:").Append(bgSize).Append(';')
                      .Append("background-position:").Append(bgPos).Append(';')
                      .Append("background-repeat:no-repeat;opacity:").Append(bgOp).Append(';')
                      .Append("pointer-events:none}");
                }
                // Inhalt ueber dem Hintergrund halten
                sb.Append('.').Append(cls).Append(" > :not(.").Append(cls).Append("__bg){position:relative;z-index:1}");
            }
            return (sb.ToString(), hasBgImg);
        }

        // Deklarationen eines NodeStyle als CSS-Text.
        public static string StyleInner(NodeStyle s, bool isContainer, double autoMinHeightPx, bool baseStage)
        {
            // A null style behaves like an empty one and, for a panel on the stage, still yields
            // the 50 px minimums.
            s = s ?? new NodeStyle();
            var parts = new List<string>();
            var radius = Dim(s.BorderRadius);
            if (radius != null) parts.Add("border-radius:" + radius);
            // Padding je Achse hat Vorrang vor dem Kurzwert
            var pv = Dim(s.PaddingVertical);
            var ph = Dim(s.PaddingHorizontal);
            // Setting only PaddingVertical 8px gives padding:8px 0, and Padding is then ignored
            // even if set.
            if (pv != null || ph != null)
            {
                parts.Add("padding:" + (pv ?? "0") + " " + (ph ?? "0"));
            }
            else
            {
                var pad = Dim(s.Padding);
                if (pad != null) parts.Add("padding:" + pad);
            }
            if (isContainer)
            {
                // Gap auch als Variable --ec-gap
                var gap = Dim(s.Gap);
                // Written both as gap and as the custom property --ec-gap, which descendants can
                // read through var(); panels get neither.
                if (gap != null)
                {
                    parts.Add("gap:" + gap);
                    parts.Add("--ec-gap:" + gap);
                }
            }
            var maxH = Dim(s.MaxHeight);
            if (maxH != null)
            {
                parts.Add("max-height:" + maxH);
            }
            // Panels auf der Stage sind mindestens 50 px breit
            var minW = Dim(s.MinWidth);
            // With no MinWidth, containers and calls with baseStage false get no min-width at all.
            if (minW != null)
            {
                parts.Add("min-width:" + minW);
            }
            else if (!isContainer && baseStage)
            {
                parts.Add("min-width:50px");
            }
            var maxW = Dim(s.MaxWidth);
            if (maxW != null)
            {
                parts.Add("max-width:" + maxW);
            }
            var minH = MinHeightDecl(s, isContainer, autoMinHeightPx, baseStage);
            if (minH != null)
            {
                parts.Add(minH);
            }

            bool glass = s.GlassEffect;
            // A set BgColor wins over the glass tint, but the blur, border and shadows below are
            // added for glass either way. BgOpacity also sets the opacity of the background layer
            // in Build.
            if (!string.IsNullOrWhiteSpace(s.BgColor))
            {
                parts.Add("background-color:" + Hexa(s.BgColor, s.BgOpacity ?? 1.0));
            }
            else if (glass)
            {
                parts.Add("background-color:rgba(255,255,255,0.18)");
            }

            if (glass)
            {
                parts.Add("backdrop-filter:saturate(170%) contrast(1.12) blur(28px)");
                parts.Add("-webkit-backdrop-filter:saturate(170%) contrast(1.12) blur(28px)");
                parts.Add("border:1px solid rgba(255,255,255,0.30)");
                parts.Add("box-shadow:inset 0 1px 0 rgba(255,255,255,0.45),inset 1px 0 0 rgba(255,255,255,0.18),"
                        + "inset 0 -1px 0 rgba(0,0,0,0.10),inset -1px 0 0 rgba(0,0,0,0.08),inset 0 0 24px rgba(0,0,0,0.14),"
                        + "0 1px 2px rgba(0,0,0,0.08),0 6px 14px rgba(0,0,0,0.16),0 16px 36px rgba(0,0,0,0.24)");
            }

            // Joined without a trailing semicolon; Build appends the final one.
            return string.Join(";", parts);
        }

        /// <summary>
        /// One decimal at most in invariant culture: 412.0 gives 412px and 99.94 gives 99.9px.
        /// </summary>
        private static string Px(double v) => v.ToString("0.#", CultureInfo.InvariantCulture) + "px";

        // Mindesthoehe je nach Panel oder Container.
        private static string MinHeightDecl(NodeStyle s, bool isContainer, double autoMinHeightPx, bool baseStage)
        {
            // Panels never use the auto height; only containers do.
            if (!isContainer)
            {
                // Panel: explizite Mindesthoehe, auf der Stage sonst 50 px
                var explicitH = Dim(s.MinHeight);
                if (explicitH != null) return "min-height:" + explicitH;
                return baseStage ? "min-height:50px" : null;
            }
            // Only a px minimum height counts as stored; a value in vh or % leaves stored at 0.
            double stored = (s.MinHeight != null && s.MinHeight.Value.HasValue && (s.MinHeight.Unit ?? "px") == "px")
                ? (double)s.MinHeight.Value.Value : 0;
            // True when MinHeight or its Value is missing, whatever the unit.
            bool legacy = s.MinHeight == null || !s.MinHeight.Value.HasValue;
            if (legacy)
            {
                // Container ohne gesetzte Hoehe: automatische Mindesthoehe, auf der Stage sonst 360 px
                if (autoMinHeightPx > 0) return "min-height:" + Px(autoMinHeightPx);
                return baseStage ? "min-height:360px" : null;
            }
            // Gesetzte px-Hoehe waechst mit dem Inhalt
            if (stored > 0 && autoMinHeightPx > stored)
            {
                // A stored 300px with 420 computed gives min-height:420px, while 250 computed
                // keeps the stored 300px.
                return "min-height:" + Px(autoMinHeightPx);
            }
            // Also reached for non-px units, since stored is 0 for them, so 50vh is written
            // unchanged.
            return "min-height:" + Dim(s.MinHeight);
        }

        static readonly HashSet<string> Units = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "px", "%", "em", "rem", "vw", "vh",
        };
        private static string Dim(Dim d)
        {
            if (d == null || !d.Value.HasValue) return null;
            var u = (d.Unit != null && Units.Contains(d.Unit)) ? d.Unit : "px"; // sonst Pixel
            // Trailing zeros are dropped, so 12.50 with unit em becomes 12.5em.
            return d.Value.Value.ToString("0.###", CultureInfo.InvariantCulture) + u;
        }

        // CSS-sicheres Keyword (background-size/background-position)
        private static string SafeKeyword(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            foreach (var ch in value)
            {
                // One character outside letters, digits, '-', space, '%' and '.' rejects the whole
                // value, so "center;top" falls back because of the ';'.
                if (!(char.IsLetterOrDigit(ch) || ch == '-' || ch == ' ' || ch == '%' || ch == '.'))
                {
                    return fallback;
                }
            }
            return value.Trim();
        }

        /// <summary>
        /// Quotes, parentheses and backslashes are removed, so a URL containing any of them is
        /// written altered.
        /// </summary>
        private static string CssUrl(string url) =>
            string.IsNullOrEmpty(url) ? string.Empty : url.Replace("'", string.Empty).Replace("\"", string.Empty)
                                                    .Replace("(", string.Empty).Replace(")", string.Empty)
                                                    .Replace("\\", string.Empty);

        // Hex + Deckkraft → rgba
        private static string Hexa(string hex, double opacity)
        {
            if (string.IsNullOrWhiteSpace(hex)) return "transparent";
            string h = hex.TrimStart('#');
            // Opacity is clamped first, so 1.4 prints as 1.00 and -0.2 as 0.00.
            opacity = Math.Clamp(opacity, 0.0, 1.0);
            // Only six-digit hex is turned into rgba; other forms such as three-digit hex or a
            // colour name pass through unchanged and ignore the opacity, and anything else than
            // letters and digits after the '#' becomes transparent, so it cannot end the rule.
            if (h.Length == 6
                && int.TryParse(h.Substring(0, 2), NumberStyles.HexNumber, null, out int r)
                && int.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, null, out int g)
                && int.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, null, out int b))
            {
                // "#ff8000" with opacity 0.5 becomes rgba(255,128,0,0.50).
                return $"rgba({r},{g},{b},{opacity.ToString("0.00", CultureInfo.InvariantCulture)})";
            }
            return h.All(char.IsLetterOrDigit) ? hex : "transparent";
        }
    }

    // Feste Uebersetzungs-Slots je Panel-Typ.
    public static class PanelLocSlots
    {
        /// <summary>
        /// The slot names also serve as the lower-case type names in the switches below.
        /// </summary>
        public const string SlotHtml = "html";
        public const string SlotText = "text";
        public const string SlotTbTitle = "tbtitle";
        public const string SlotTbSub = "tbsub";
        public const string SlotTbText = "tbtext";
        public const string SlotAlt = "alt";
        public const string SlotButtonPrefix = "btn";

        /// <summary>
        /// Key is the translation key for one text, and Name tells which field of the panel it
        /// belongs to.
        /// </summary>
        public sealed class Slot
        {
            public string Key { get; init; }
            public string Name { get; init; }
        }

        /// <summary>
        /// Type is lower-cased before matching. The list includes buttonlist, for which TextSlots
        /// returns no slot.
        /// </summary>
        public static bool IsLocalizable(string type) =>
            (type ?? string.Empty).ToLowerInvariant() switch
            {
                SlotHtml => true, "blog" => true, SlotText => true,
                "logo" => true, "filedownload" => true, "textblock" => true,
                "image" => true, "buttonlist" => true,
                _ => false,
            };

        // Key eines Buttons (Node-Id + Index)
        public static string ButtonKey(string nodeId, int index) => nodeId + "#btn" + index;

        /// <summary>
        /// Keys are the node id plus a suffix, except for html, blog and filedownload, whose single
        /// slot uses the bare node id. A textblock "a1b2c3d4" yields a1b2c3d4#tbtitle,
        /// a1b2c3d4#tbsub and a1b2c3d4#tbtext.
        /// </summary>
        public static IReadOnlyList<Slot> TextSlots(string nodeId, string type)
        {
            switch ((type ?? string.Empty).ToLowerInvariant())
            {
                case SlotHtml: case "blog": case "filedownload":
                    return new[] { new Slot { Key = nodeId, Name = SlotHtml } };
                case SlotText:
                    return new[] { new Slot { Key = nodeId + "#text", Name = SlotText } };
                case "textblock":
                    return new[] { new Slot { Key = nodeId + "#tbtitle", Name = SlotTbTitle },
                                   new Slot { Key = nodeId + "#tbsub", Name = SlotTbSub },
                                   new Slot { Key = nodeId + "#tbtext", Name = SlotTbText } };
                case "logo": case "image":
                    return new[] { new Slot { Key = nodeId + "#alt", Name = SlotAlt } };
                // Every other type, including buttonlist and null, gives an empty list.
                default:
                    return Array.Empty<Slot>();
            }
        }
    }
}
