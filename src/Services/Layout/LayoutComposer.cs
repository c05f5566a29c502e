/*
 * Turns a LayoutDocument tree into one HTML string and one CSS string for the story view.
 * ComposeAsync first resets per-call state held in instance fields: language data, scope and
 * auto-arrange modes. It then takes one of three paths: a list of embedded stories, a slider of
 * pages, or a recursive walk from the root node. In that walk RenderNodeAsync and
 * RenderChildrenAsync call each other and append per-node rules to one shared CSS builder.
 * Placement is absolute in design pixels, with tablet and phone overrides written as media queries
 * and translated content baked as one hidden div per language. Language visibility rules, icon
 * inlining and CSS sanitizing run last, after the whole tree is rendered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QUALARA.EasyCreator.Services.Panels;
using Microsoft.AspNetCore.Http;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Localization;

namespace QUALARA.EasyCreator.Services.Layout
{
    // Interpretiert ein LayoutDocument und erzeugt HTML/CSS für die Story-Ansicht (Free-Layout, relativ zum Container).
    public class LayoutComposer : ILayoutComposer
    {
        /// <summary>
        /// Containers render their children only while their depth is below this value. The root is
        /// depth 0, so containers at depth 4 are written as empty boxes.
        /// </summary>
        private const int MaxDepth = 4; // maximale Tiefe

        private readonly PanelRendererRegistry _registry;
        /// <summary>
        /// _renderer sanitizes HTML and CSS, reports whether HTML sanitizing is on, and renders
        /// embedded stories by id.
        /// </summary>
        private readonly IEasyStoryRenderer _renderer;
        private readonly IMediaService _mediaService;
        private readonly Smartstore.Core.Data.SmartDbContext _db;
        private readonly ILanguageService _languageService;
        private readonly Icons.IBootstrapIconInliner _iconInliner;
        /// <summary>
        /// Only read for the request PathBase when building add-to-cart links; a missing context
        /// gives an empty prefix.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        // Sprach-Kontext beim Compose: Master/alle Codes lazy geladen; _loc = Text-/Button-Übersetzungen, _locCodes = Sprachen, in denen Inhalt vorkommt.
        private string _masterCode;
        private List<string> _allCodes;
        /// <summary>
        /// _loc is keyed either by plain node id (html, blog and filedownload panels) or by
        /// PanelLocSlots keys (buttons and registry text slots). Each key maps a language code to a
        /// translated text.
        /// </summary>
        private IDictionary<string, IDictionary<string, string>> _loc;
        /// <summary>
        /// _locCodes collects every language code actually written as a data-ec-lang div during a
        /// compose. ComposeAsync turns the set into visibility CSS afterwards, so it must be filled
        /// before that step runs.
        /// </summary>
        private HashSet<string> _locCodes;

        public LayoutComposer(PanelRendererRegistry registry, IEasyStoryRenderer renderer, IMediaService mediaService,
            Smartstore.Core.Data.SmartDbContext db, ILanguageService languageService, Icons.IBootstrapIconInliner iconInliner, IHttpContextAccessor httpContextAccessor)
        {
            _registry = registry;
            _renderer = renderer;
            _mediaService = mediaService;
            _db = db;
            _languageService = languageService;
            _iconInliner = iconInliner;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Loads the language codes at most once per compose. _allCodes lists the languages by
        /// DisplayOrder, lowercased. _masterCode is the master language's code, else the first
        /// language's, else "en". An empty language list leaves only the master code in _allCodes,
        /// so callers' Count &gt; 1 checks fail and a single version is rendered.
        /// </summary>
        private void EnsureLangs()
        {
            if (_allCodes != null) return;
            var masterId = _languageService.GetMasterLanguageId(0);
            var langs = _languageService.GetAllLanguages(false)
                .OrderBy(x => x.DisplayOrder)
                .Select(x => new { x.Id, Seo = x.UniqueSeoCode })
                .ToList();
            _allCodes = langs.Select(x => x.Seo.ToLowerInvariant()).ToList();
            _masterCode = (langs.FirstOrDefault(x => x.Id == masterId)?.Seo
                ?? langs.FirstOrDefault()?.Seo
                ?? "en").ToLowerInvariant();
            if (_allCodes.Count == 0) _allCodes.Add(_masterCode);
        }

        /// <summary>
        /// Overload without preview stage, translations, scope or full width; it forwards to the
        /// full ComposeAsync.
        /// </summary>
        public Task<(string Html, string Css)> ComposeAsync(LayoutDocument doc, bool parallaxScrolling, bool parallaxPlus, int languageId, CancellationToken ct = default)
            => ComposeAsync(doc, parallaxScrolling, parallaxPlus, languageId, null, null, "", false, ct);

        /// <summary>
        /// Keeps a preview stage. A non-null stage makes placement use that device's values,
        /// suppresses script panels and background parallax, and skips the per-device placement
        /// media rules.
        /// </summary>
        public Task<(string Html, string Css)> ComposeAsync(LayoutDocument doc, bool parallaxScrolling, bool parallaxPlus, int languageId, string previewStage, CancellationToken ct = default)
            => ComposeAsync(doc, parallaxScrolling, parallaxPlus, languageId, previewStage, null, "", false, ct);

        /// <summary>
        /// Passed into every NodeStyleCss.ClassFor call; slider pages extend it with "-p" plus the
        /// page index.
        /// </summary>
        private string _scope = "";
        private bool _parallaxPlus;
        private bool _fullWidth;
        // Auto-Anordnung nach Geräteklasse (frei/absolut im Editor; greift nur bei aktivierter Automatik). Effektiv ggf. je Seite überschrieben.
        private AutoArrangeMode _arrD, _arrT, _arrP;
        /// <summary>
        /// Per-call state is written to fields first because the render helpers read those fields
        /// instead of taking parameters. The helpers are therefore only meaningful inside a run of
        /// this method. A null document becomes LayoutDocument.NewEmpty(), and a null scope becomes
        /// empty.
        /// </summary>
        public async Task<(string Html, string Css)> ComposeAsync(LayoutDocument doc, bool parallaxScrolling, bool parallaxPlus, int languageId, string previewStage, IDictionary<string, IDictionary<string, string>> localizedHtml, string scope = "", bool fullWidth = false, CancellationToken ct = default)
        {
            if (doc == null) doc = LayoutDocument.NewEmpty();
            var ctx = new PanelRenderContext { LanguageId = languageId };
            var css = new StringBuilder();
            _loc = localizedHtml;
            _locCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _allCodes = null; // Sprachcodes pro Compose neu laden (nach evtl. Admin-Änderung)
            _parallaxPlus = parallaxPlus;
            _scope = scope ?? "";
            _fullWidth = fullWidth;
            _arrD = doc.ArrangeDesktop; _arrT = doc.ArrangeTablet; _arrP = doc.ArrangePhone; // Anordnung je Gerätebereich

            // Either flag turns parallax on. parallaxPlus additionally enables per-panel depth
            // factors and zoom in RenderChildrenAsync.
            var parallaxOn = parallaxScrolling || parallaxPlus;

            string html;
            // Story containers take priority over sliders, and both over the plain root walk; only
            // one path runs.
            if (doc.IsStoryContainer)
            {
                html = await RenderStoryListAsync(doc, ctx, css, ct);
            }
            else if (doc.IsSlider)
            {
                html = await RenderSliderAsync(doc, parallaxOn, previewStage, ctx, css, ct);
            }
            else
            {
                html = await RenderNodeAsync(doc.Root, 0, null, parallaxOn, previewStage, ctx, css, ct);
            }

            // Sprach-Sichtbarkeit für Text-Panels: ohne Sprache (im Editor) zeigt ein .ec-loc-Menü die erste Version,
            // auf der Story-Seite die gerade gewählte (.ec-lang-xx). Ein <div data-ec-lang="xx"> je Übersetzung.
            if (_locCodes.Count > 0)
            {
                // Runs after rendering, because _locCodes is only filled while panels are baked.
                // Without a language class the first version is shown. With ec-lang-xx on an
                // ancestor, all versions are hidden and the one for xx is shown again. The hide
                // and show rules have equal specificity, so the show rule wins by coming later.
                // Example for code de: every [data-ec-lang] under .ec-lang-de .ec-loc is hidden,
                // then [data-ec-lang="de"] is displayed.
                css.Append(".ec-loc>[data-ec-lang]{display:none}");
                css.Append(".ec-loc>[data-ec-lang]:first-child{display:block}");
                foreach (var code in _locCodes)
                {
                    css.Append(".ec-lang-").Append(code).Append(" .ec-loc>[data-ec-lang]{display:none}");
                    css.Append(".ec-lang-").Append(code).Append(" .ec-loc>[data-ec-lang=\"").Append(code).Append("\"]{display:block}");
                }
            }

            // Parallax: Basis-Transform für alle Elemente mit data-ec-parallax
            if (parallaxOn)
            {
                // var() falls back to 0, so elements stay in place until --ec-parallax-y is set.
                css.Append(".qualara-easycreator-story [data-ec-parallax]{transform:translateY(var(--ec-parallax-y,0));will-change:transform}");
            }

            // Icons are inlined into the finished HTML, after all nested and embedded output is in
            // place. The CSS is sanitized once as a whole, including CSS collected from embedded
            // stories.
            html = _iconInliner.InlineIcons(html);
            return (html, _renderer.SanitizeCss(css.ToString()));
        }

        /// <summary>
        /// Catalog kinds rendered as placeholders carrying a Base64 configuration; IsLiveType adds
        /// newsletter to these.
        /// </summary>
        private static bool IsCatalogType(string type)
        {
            return string.Equals(type, "productlist", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "warengruppe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "hersteller", StringComparison.OrdinalIgnoreCase);
        }


        // Klassen-Suffix der Auto-Anordnung je Gerätebereich (leer bei freier Anordnung).
        private static string ArrClass(string stage, AutoArrangeMode m)
        {
            // Free and unknown modes map to null, so no class is added. Example: stage "t" with
            // TwoColumns gives " ec-arr-t-2col", with a leading space so it can be concatenated
            // onto the class list.
            string suffix = m switch
            {
                AutoArrangeMode.Stacked => "stacked",
                AutoArrangeMode.TwoColumns => "2col",
                AutoArrangeMode.ThreeColumns => "3col",
                AutoArrangeMode.Quarter => "quarter",
                AutoArrangeMode.AutoFit => "autofit",
                AutoArrangeMode.ReadableColumn => "readable",
                AutoArrangeMode.Sidebar => "sidebar",
                AutoArrangeMode.SidebarRight => "sidebar-r",
                AutoArrangeMode.Masonry => "masonry",
                AutoArrangeMode.FourColumns => "4col",
                _ => null
            };
            return suffix != null ? " ec-arr-" + stage + "-" + suffix : string.Empty;
        }

        // Nominale Spaltenzahl je Modus (Obergrenze für ColSpan).
        private static int ModeColumns(AutoArrangeMode m) => m switch
        {
            AutoArrangeMode.TwoColumns => 2,
            AutoArrangeMode.ThreeColumns => 3,
            AutoArrangeMode.FourColumns => 4,
            AutoArrangeMode.Quarter => 2,
            AutoArrangeMode.Sidebar => 2,
            AutoArrangeMode.SidebarRight => 2,
            _ => 0
        };

        // Spalten-Spans der Direktkinder je Gerätebereich (grid-column:span n).
        private void AppendSpanCss(StringBuilder css, IList<LayoutNode> children, string scope)
        {
            if (children == null || children.Count == 0) return;
            // Desktop, tablet and phone use non-overlapping width bands (≥1025, 641–1024, ≤640px).
            // The same bands are used for visibility, stage placement, stage styles and auto
            // height.
            AppendSpanBand(css, children, _arrD, (c) => c.ColSpan, "@media (min-width:1025px){", scope);
            AppendSpanBand(css, children, _arrT, (c) => c.TabletColSpan, "@media (min-width:641px) and (max-width:1024px){", scope);
            AppendSpanBand(css, children, _arrP, (c) => c.PhoneColSpan, "@media (max-width:640px){", scope);
        }

        // Höhe der Direktkinder je Gerätebereich bei automatischer Anordnung:
        // Container und wachsende Panels erhalten min-height, alle übrigen eine feste height.
        private void AppendAutoHeightCss(StringBuilder css, IList<LayoutNode> children, string scope)
        {
            // Unlike AppendSpanCss this method does not check for null children. Its only caller,
            // RenderChildrenAsync, passes a non-null list.
            AppendAutoHeightBand(css, children, _arrD, "d", "desktop", "@media (min-width:1025px){", scope);
            AppendAutoHeightBand(css, children, _arrT, "t", "tablet", "@media (min-width:641px) and (max-width:1024px){", scope);
            AppendAutoHeightBand(css, children, _arrP, "p", "phone", "@media (max-width:640px){", scope);
        }
        /// <summary>
        /// Writes rules only for auto modes. The selector targets direct children of any element
        /// whose class contains ec-arr-{stage}-, which RenderNodeAsync adds to the depth-0
        /// container. Example on desktop: a text panel with H 420 gets min-height:420px!important,
        /// and an image with H 300 gets height:300px!important. Children without a positive height
        /// get no rule, and an empty band writes no media block.
        /// </summary>
        private static void AppendAutoHeightBand(StringBuilder css, IList<LayoutNode> children, AutoArrangeMode mode, string stageCls, string stageName, string mediaOpen, string scope)
        {
            if (mode == AutoArrangeMode.Free) return;
            var sb = new StringBuilder();
            foreach (var c in children)
            {
                var wh = StageHeight(c, stageName);
                if (wh == null || wh <= 0) continue;
                var cls = NodeStyleCss.ClassFor(c.Id, scope);
                sb.Append(".qualara-easycreator-story [class*=\"ec-arr-").Append(stageCls).Append("-\"] > .").Append(cls).Append('{').Append(c.IsContainer || IsGrowType(c.Type) ? "min-height" : "height").Append(':').Append(Px(wh.Value)).Append("!important}");
            }
            if (sb.Length > 0) css.Append(mediaOpen).Append(sb).Append('}');
        }
        // Vererbung: Tablet erbt Desktop, Phone erbt Tablet → Desktop.
        private static double? StageHeight(LayoutNode c, string stage)
        {
            var v = stage == "tablet" ? c.TabletH : stage == "phone" ? (c.PhoneH ?? c.TabletH ?? c.H) : c.H;
            // For tablet this supplies the fallback to H; the phone and desktop expressions
            // already end in H.
            v ??= c.H;
            // Example: TabletH 7000 on tablet returns 600. No height at any level returns null,
            // and the caller skips the node.
            if (v == null) return null;
            // Höhen über 6000 gelten als ungültig → 600
            return v.Value > 6000 ? 600 : v.Value;
        }

        /// <summary>
        /// Spans only apply to modes with more than one nominal column. Stacked, AutoFit,
        /// ReadableColumn, Masonry and Free give 0 columns and return here.
        /// </summary>
        private static void AppendSpanBand(StringBuilder css, IList<LayoutNode> children, AutoArrangeMode mode, Func<LayoutNode, int> span, string mediaOpen, string scope)
        {
            int cols = ModeColumns(mode);
            if (cols <= 1) return;
            var sb = new StringBuilder();
            foreach (var c in children)
            {
                // Non-positive spans count as 1, and spans are capped at the mode's column count;
                // a result of 1 needs no rule. Example: span 3 in TwoColumns becomes span 2, while
                // span 0 becomes 1 and is skipped.
                int s = Math.Min(span(c) <= 0 ? 1 : span(c), cols);
                if (s <= 1) continue;
                var cls = NodeStyleCss.ClassFor(c.Id, scope);
                sb.Append(".qualara-easycreator-story .").Append(cls).Append("{grid-column:span ").Append(s).Append("!important}");
            }
            if (sb.Length > 0) css.Append(mediaOpen).Append(sb).Append('}');
        }

        /// <summary>
        /// Types whose content height varies. In placement they are pinned to the top, get
        /// min-height instead of height, and receive the ec-grow class. The type is trimmed and
        /// lowercased, so null or padded values are matched too.
        /// </summary>
        private static bool IsGrowType(string type)
        {
            switch ((type ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "html": case "blog": case "text": case "topic": case "buttonlist":
                case "newsletter": case "addtocart": case "productdetail": case "filedownload":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Newsletter counts as live but not as catalog, so it gets a bare placeholder without the
        /// fixed-width wrapper.
        /// </summary>
        private static bool IsLiveType(string type)
            => IsCatalogType(type) || string.Equals(type, "newsletter", StringComparison.OrdinalIgnoreCase);

        // Live-Panel: Konfiguration aus dem Node-Inhalt.
        private static Services.Catalog.CatalogPanelConfig BuildCatalogConfig(LayoutNode node)
        {
            // A node without content gets an empty NodeContent, so every default below applies:
            // picking "latest", 12 items, 4 columns and 0 rows. Zero or negative values count as
            // unset. Kind is the node type, lowercased.
            var c = node.Content ?? new NodeContent();
            var cfg = new Services.Catalog.CatalogPanelConfig();
            cfg.Kind = (node.Type ?? string.Empty).ToLowerInvariant();
            cfg.CategoryId = c.CategoryId ?? 0;
            cfg.ManufacturerId = c.ManufacturerId ?? 0;
            cfg.ManufacturerIds = c.ManufacturerIds?.ToArray();
            cfg.Picking = string.IsNullOrWhiteSpace(c.PickingType) ? "latest" : c.PickingType.Trim().ToLowerInvariant();
            cfg.ProductIds = c.ManualProductIds?.ToArray();
            cfg.MaxItems = (c.MaxItems ?? 0) > 0 ? c.MaxItems.Value : 12;
            cfg.Columns = (c.Columns ?? 0) > 0 ? c.Columns.Value : 4;
            cfg.Rows = (c.Rows ?? 0) > 0 ? c.Rows.Value : 0;
            cfg.Slider = c.AsSlider;
            cfg.Interval = c.SliderInterval ?? 0;
            return cfg;
        }

        /// <summary>
        /// Plain-text label shown inside a placeholder; the caller HTML-encodes it. Example:
        /// hersteller with three ids gives "[Hersteller · 3 ausgewaehlt]". Math.Max keeps the
        /// product count at 1 or more.
        /// </summary>
        private static string CatalogLabel(Services.Catalog.CatalogPanelConfig cfg)
        {
            if (cfg.Kind == "newsletter") return "[Newsletter-Anmeldung]";
            if (cfg.Kind == "hersteller")
            {
                int n = cfg.ManufacturerIds?.Length ?? 0;
                return n > 0 ? $"[Hersteller · {n} ausgewaehlt]" : "[Hersteller · alle]";
            }
            var kind = cfg.Kind == "warengruppe" ? "Warengruppe" : "Produktliste";
            return $"[{kind} · {Math.Max(1, cfg.MaxItems)} Produkte]";
        }

        // Button-Leiste: Flex-Wrapper (Richtung/Ausrichtung/Abstand); bei Spalte ist die Hauptachse vertikal.
        // Mehrsprachige Buttons erhalten je Sprache ein eigenes Label (.ec-loc-btn).
        private async Task<string> BuildButtonBarAsync(LayoutNode node, List<ButtonItem> buttons, CancellationToken ct)
        {
            var content = node.Content;
            // In column direction the main axis is vertical, so ButtonAlign feeds justify-content
            // and ButtonJustify feeds align-items; in row direction they map directly.
            // align-content reuses the align value for wrapped lines.
            bool column = string.Equals(content?.ButtonDir, "column", StringComparison.OrdinalIgnoreCase);
            string dir = column ? "column" : "row";
            string justify = JustifyCss(column ? content?.ButtonAlign : content?.ButtonJustify);
            string align = AlignCss(column ? content?.ButtonJustify : content?.ButtonAlign);
            // A missing gap defaults to 10px, and a negative gap is reset to 10.
            int gap = content?.ButtonGap ?? 10;
            if (gap < 0) gap = 10;
            // Buttons are read from node.Content.Buttons and indexed by position.
            // PanelLocSlots.ButtonKey builds each translation slot key from the node id and that
            // index.
            var buttonsList = node.Content?.Buttons ?? new List<ButtonItem>();
            // Languages are loaded only when some button has stored LabelLoc entries or a slot
            // translation exists, so single-language bars skip the language lookup.
            bool needsLang = buttonsList.Any(b => b?.LabelLoc != null && b.LabelLoc.Count > 0);
            if (!needsLang && _loc != null)
            {
                for (int i = 0; i < buttonsList.Count; i++)
                {
                    if (_loc.ContainsKey(PanelLocSlots.ButtonKey(node.Id, i)))
                    {
                        needsLang = true; break;
                    }
                }
            }
            if (needsLang) EnsureLangs();

            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            sb.Append("<div class=\"ec-btn-bar\" style=\"display:flex;flex-wrap:wrap;flex-direction:")
              .Append(dir).Append(";justify-content:").Append(justify).Append(";align-items:").Append(align)
              .Append(";align-content:").Append(align).Append(";gap:").Append(gap.ToString(ci)).Append("px\">");
            for (int i = 0; i < buttonsList.Count; i++)
            {
                var b = buttonsList[i];
                if (b == null) continue;
                // A button is skipped only when it has no label, no href, no stored translations
                // and no slot translation.
                bool hasLoc = _loc != null && _loc.ContainsKey(PanelLocSlots.ButtonKey(node.Id, i));
                bool hasPrimary = !(string.IsNullOrWhiteSpace(b.Label) && string.IsNullOrWhiteSpace(b.Href) && (b.LabelLoc == null || b.LabelLoc.Count == 0) && !hasLoc);
                if (!hasPrimary) continue;

                // Per-language output needs at least two known languages. With only one, the plain
                // label is used even when translations exist.
                bool isLoc = _allCodes != null && _allCodes.Count > 1 && (hasLoc || (b.LabelLoc != null && b.LabelLoc.Count > 0));
                if (isLoc)
                {
                    sb.Append("<div class=\"ec-loc ec-loc-btn\">");
                    // The master language is written first so it becomes the :first-child shown
                    // when no language class is present; the other languages follow in
                    // DisplayOrder.
                    AppendLangButton(sb, b, _masterCode, ButtonLabelFor(node, b, i, _masterCode));
                    foreach (var code in _allCodes) if (!string.Equals(code, _masterCode, StringComparison.OrdinalIgnoreCase)) AppendLangButton(sb, b, code, ButtonLabelFor(node, b, i, code));
                    sb.Append("</div>");
                }
                else
                {
                    // Only b.Label is used here, HTML-encoded. A button that has only an href gets
                    // an empty label.
                    sb.Append(Panels.ButtonListPanelRenderer.BuildButtonAnchor(b, System.Net.WebUtility.HtmlEncode(b.Label ?? string.Empty)));
                }
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Records the code in _locCodes so ComposeAsync writes visibility CSS for it, then wraps
        /// the anchor in a data-ec-lang div. The label is HTML-encoded here, and a null label
        /// becomes empty.
        /// </summary>
        private void AppendLangButton(StringBuilder sb, ButtonItem b, string code, string label)
        {
            _locCodes.Add(code);
            sb.Append("<div data-ec-lang=\"").Append(code).Append("\">")
              .Append(Panels.ButtonListPanelRenderer.BuildButtonAnchor(b, System.Net.WebUtility.HtmlEncode(label ?? string.Empty)))
              .Append("</div>");
        }

        /// <summary>
        /// Priority for each language is the slot translation from _loc, then the button's
        /// LabelLoc, then the untranslated Label. Blank values are skipped at each level. Example:
        /// code fr with neither entry returns b.Label, so that language shows the master text.
        /// </summary>
        private string ButtonLabelFor(LayoutNode node, ButtonItem b, int index, string code)
        {
            // 1) Übersetzung per Slot-Key
            if (_loc != null && _loc.TryGetValue(PanelLocSlots.ButtonKey(node.Id, index), out var dict)
                && dict != null && dict.TryGetValue(code, out var key) && !string.IsNullOrWhiteSpace(key)) return key;
            // 2) am Button gespeicherte Übersetzung, sonst das Haupt-Label
            if (b.LabelLoc != null && b.LabelLoc.TryGetValue(code, out var val) && !string.IsNullOrWhiteSpace(val)) return val;
            return b.Label;
        }


        /// <summary>
        /// Uses the first configured button as a template, or a primary button labelled "In den
        /// Warenkorb" when none exists. Href and NewTab are written onto that button object before
        /// it is rendered. Example: PathBase /shop, product 42, exclusive on and forward off give
        /// /shop/easycreator/addtocart?productId=42&amp;exclusive=true&amp;forward=false. Without a
        /// product the link is #.
        /// </summary>
        private void AppendAddToCartButton(StringBuilder sb, LayoutNode node, string wrapperStyleAttr = null)
        {
            var content = node.Content;
            var btn = content?.Buttons?.FirstOrDefault() ?? new ButtonItem { Label = "In den Warenkorb", Style = "primary" };
            // Mit Produkt: Link auf den Warenkorb-Endpunkt des Moduls
            int pid = content?.ProductId ?? 0;
            if (pid > 0)
            {
                string pb = _httpContextAccessor?.HttpContext?.Request?.PathBase.Value ?? string.Empty;
                string ex = (content.CartExclusive ? "true" : "false");
                string fw = (content.CartForward ? "true" : "false");
                btn.Href = pb + "/easycreator/addtocart?productId=" + pid + "&exclusive=" + ex + "&forward=" + fw;
            }
            else btn.Href = "#";
            btn.NewTab = false;
            sb.Append("<div class=\"ec-btn-panel\"").Append(wrapperStyleAttr ?? string.Empty).Append(">");
            // Only LabelLoc triggers the per-language path here. ButtonLabelFor is called with
            // index 0, the slot of the first button, which is the one used as the template.
            bool locBtn = btn.LabelLoc != null && btn.LabelLoc.Count > 0;
            if (locBtn) EnsureLangs();
            if (locBtn && _allCodes != null && _allCodes.Count > 1)
            {
                // mehrsprachiges Label → gleiche .ec-loc-btn-Umsetzung wie die anderen Buttons (ein Label je Sprache)
                sb.Append("<div class=\"ec-loc ec-loc-btn\">");
                AppendLangButton(sb, btn, _masterCode, ButtonLabelFor(node, btn, 0, _masterCode));
                foreach (var code in _allCodes) if (!string.Equals(code, _masterCode, StringComparison.OrdinalIgnoreCase)) AppendLangButton(sb, btn, code, ButtonLabelFor(node, btn, 0, code));
                sb.Append("</div>");
            }
            else
            {
                // A blank label falls back to the default text instead of producing an empty
                // anchor.
                var label = string.IsNullOrWhiteSpace(btn.Label) ? "In den Warenkorb" : btn.Label;
                sb.Append(Panels.ButtonListPanelRenderer.BuildButtonAnchor(btn, System.Net.WebUtility.HtmlEncode(label)));
            }
            sb.Append("</div>");
        }


        // Registry-Panels (Text/Titel/Bild/Logo): mit Übersetzungen je Sprache einmal rendern, Ausgabe je Sprache in <div data-ec-lang>.
        private async Task BakeRegistryLeafAsync(StringBuilder sb, LayoutNode node, PanelRenderContext ctx, CancellationToken ct)
        {
            // Types with no registered renderer produce no output.
            var renderer = _registry.Get(node.Type);
            if (renderer == null) return;

            // The node counts as multilingual when any text slot for its type has at least one
            // translation in _loc.
            bool multi = _loc != null && PanelLocSlots.TextSlots(node.Id, node.Type).Any(s => _loc.TryGetValue(s.Key, out var d) && d != null && d.Count > 0);
            if (multi) EnsureLangs();
            if (multi && _allCodes != null && _allCodes.Count > 1)
            {
                // node.Content is swapped for each language because the renderer reads content
                // from the node. The finally block restores the original even when a render throws
                // or is cancelled, so later steps see the master content.
                var original = node.Content;
                sb.Append("<div class=\"ec-loc\">");
                try
                {
                    // Every known language gets a version, in DisplayOrder, including languages
                    // without translations; those fall back to master text through
                    // BuildLocalizedContent. Unlike the button path, the master is not moved to
                    // the front, so without a language class the first language by DisplayOrder is
                    // shown.
                    foreach (var code in _allCodes)
                    {
                        _locCodes.Add(code);
                        node.Content = BuildLocalizedContent(original, node, code);
                        var html = await renderer.RenderAsync(node, ctx, ct);
                        sb.Append("<div data-ec-lang=\"").Append(code).Append("\">").Append(_renderer.SanitizeHtml(html ?? string.Empty)).Append("</div>");
                    }
                }
                finally { node.Content = original; }
                sb.Append("</div>");
            }
            else
            {
                // Single render with the stored content; empty output adds nothing.
                var html = await renderer.RenderAsync(node, ctx, ct);
                if (!string.IsNullOrEmpty(html)) sb.Append(_renderer.SanitizeHtml(html));
            }
        }

        // NodeContent je Sprache: Kopie des Masters, Text-Slots mit vorhandenen Übersetzungen überschrieben.
        private NodeContent BuildLocalizedContent(NodeContent master, LayoutNode node, string code)
        {
            // Starts from a ShallowClone of the master, so untranslated fields keep their master
            // values, and only non-empty translations replace a slot. The "text" and "tbtext"
            // slots both write Text. Slot names missing from the switch are ignored.
            var c = master.ShallowClone();
            foreach (var s in PanelLocSlots.TextSlots(node.Id, node.Type))
            {
                if (_loc != null && _loc.TryGetValue(s.Key, out var d) && d != null && d.TryGetValue(code, out var v) && !string.IsNullOrEmpty(v))
                {
                    switch (s.Name)
                    {
                        case "html": c.Html = v; break;
                        case "text": c.Text = v; break;
                        case "tbtitle": c.Title = v; break;
                        case "tbsub": c.Subtitle = v; break;
                        case "tbtext": c.Text = v; break;
                        case "alt": c.Alt = v; break;
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// Maps stored alignment words to flex values. Null counts as start, and unknown values
        /// become flex-start. Example: "between" gives space-between.
        /// </summary>
        private static string JustifyCss(string v) => (v ?? "start").ToLowerInvariant() switch
        {
            "center" => "center",
            "end" => "flex-end",
            "between" => "space-between",
            _ => "flex-start"
        };

        /// <summary>
        /// Cross-axis counterpart. Null counts as center, and "between" becomes stretch because
        /// align-items has no space-between value.
        /// </summary>
        private static string AlignCss(string v) => (v ?? "center").ToLowerInvariant() switch
        {
            "start" => "flex-start",
            "end" => "flex-end",
            "between" => "stretch",
            _ => "center"
        };

        // ---------------- Parallax & Zoom ----------------

        // data-attrs für eine Node: Basisfaktor streng monoton über der Z-Achse (hinten langsam, vorne schnell); Plus addiert Zoom (vorne stärker).
        private string ParallaxAttr(int z, int minZ, int maxZ)
        {
            // Without Parallax+ every panel gets the same factor 0.30 and no zoom. With it, t
            // scales z linearly between the smallest and largest z among the siblings. Example
            // with three children (z 3, 2, 1): the first child has t 1, factor "0.45" and zoom
            // "0.05"; the last has t 0, factor "0.1" and zoom "0". A single child gets t 0.5.
            if (!_parallaxPlus) return " data-ec-parallax=\"0.30\"";
            var ci = CultureInfo.InvariantCulture;
            double t = maxZ > minZ ? (double)(z - minZ) / (maxZ - minZ) : 0.5; // 0 hinten .. 1 vorne
            double value = 0.1 + t * 0.35;   // hinten 0,10 .. vorne 0,45
            double zoom = t * 0.05;          // hinten 0 .. vorne 0,05
            return " data-ec-parallax=\"" + value.ToString("0.##", ci)
                 + "\" data-ec-zoom=\"" + zoom.ToString("0.###", ci) + "\"";
        }

        // ---------------- Slider ----------------

        // Jede veröffentlichte Seite als eigene Slider-Page (eigener Scope, Anordnung je Seite überschreibbar).
        private async Task<string> RenderSliderAsync(LayoutDocument doc, bool parallaxOn, string previewStage, Panels.PanelRenderContext ctx, StringBuilder css, CancellationToken ct)
        {
            // Each published page renders as its own root at depth 0. Its scope suffix is -p plus
            // its index in the full page list, and its arrange modes fall back to the document's.
            // Skipped unpublished pages keep their index, so scope "s" gives "s-p2" for the third
            // page even when the second is hidden. The fields are restored afterwards because
            // AppendSpanCss and other helpers read them.
            var baseScope = _scope;
            var pages = new StringBuilder();
            var pageList = doc.Pages ?? new List<LayoutNode>();
            for (int i = 0; i < pageList.Count; i++)
            {
                var page = pageList[i];
                if (!page.Published) continue;
                _scope = baseScope + "-p" + i.ToString();
                _arrD = page.ArrangeDesktop ?? doc.ArrangeDesktop;
                _arrT = page.ArrangeTablet ?? doc.ArrangeTablet;
                _arrP = page.ArrangePhone ?? doc.ArrangePhone;
                var pageHtml = await RenderNodeAsync(page, 0, null, parallaxOn, previewStage, ctx, css, ct);
                pages.Append("<div class=\"ec-slider-page\">").Append(pageHtml).Append("</div>");
            }
            _scope = baseScope;
            _arrD = doc.ArrangeDesktop;
            _arrT = doc.ArrangeTablet;
            _arrP = doc.ArrangePhone;

            // Missing or unknown directions keep the horizontal slider with no modifier class;
            // negative intervals are clamped to 0.
            var direction = (doc.SliderDirection ?? "horizontal").Trim().ToLowerInvariant();
            var dirCls = direction == "vertical" ? " ec-slider--vert"
                : direction == "fade" ? " ec-slider--fade"
                : direction == "pixelate" ? " ec-slider--pixel"
                : "";
            int interval = Math.Max(0, doc.SliderInterval);
            // The dots container is written empty, and the prev and next buttons carry only arrow
            // glyphs.
            return "<div class=\"ec-slider ec-slider--story" + dirCls + "\" data-interval=\"" + interval.ToString() + "\">"
                + "<button class=\"ec-slider-prev\" type=\"button\" aria-label=\"prev\">‹</button>"
                + "<div class=\"ec-slider-viewport\"><div class=\"ec-slider-track\">" + pages.ToString() + "</div></div>"
                + "<button class=\"ec-slider-next\" type=\"button\" aria-label=\"next\">›</button>"
                + "<div class=\"ec-slider-dots\"></div></div>";
        }

        // ---------------- Story-Container-Liste (eingebettete Stories untereinander) ----------------

        private async Task<string> RenderStoryListAsync(LayoutDocument doc, Panels.PanelRenderContext ctx, StringBuilder css, CancellationToken ct)
        {
            // Negative gaps become 0. Each positive story id is rendered through
            // _renderer.BuildHtmlAsync with the current language, and its CSS is kept even when
            // its HTML is empty.
            double gap = Math.Max(0d, doc.ContainerGap);
            var sb = new StringBuilder();
            sb.Append("<div class=\"ec-slist\" style=\"display:flex;flex-direction:column;gap:").Append(Px(gap)).Append("\">");
            foreach (var id in doc.ContainerStoryIds ?? new List<int>())
            {
                if (id <= 0) continue;
                var (emb, embCss) = await _renderer.BuildHtmlAsync(id, ctx.LanguageId, ct);
                if (!string.IsNullOrEmpty(embCss)) css.Append(embCss);
                if (string.IsNullOrEmpty(emb)) continue;
                sb.Append("<div class=\"ec-slist-item\"><div class=\"qualara-easycreator-story ec-embed-story\">")
                  .Append(emb).Append("</div></div>");
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        private async Task<string> RenderChildrenAsync(LayoutNode container, int depth, bool parallax, string previewStage, Panels.PanelRenderContext ctx, StringBuilder css, CancellationToken ct)
        {
            // Null children act as an empty list. The rank below sorts by Y, then X, then array
            // position, and becomes the CSS order value. Example: siblings at (Y 0, X 500) and (Y
            // 0, X 100) get ranks 1 and 0.
            var children = container.Children ?? new List<LayoutNode>();
            // Render-Reihenfolge NUR für den order:-Tiebreaker (Y, X, Array-Index)
            var order = children
                .Select((c, idx) => new { c, idx })
                .OrderBy(t => t.c.Y ?? 0).ThenBy(t => t.c.X ?? 0).ThenBy(t => t.idx)
                .Select((t, rank) => new { t.c, rank })
                .ToDictionary(x => x.c, x => x.rank);

            var sb = new StringBuilder();
            // Parallax factors are attached only to the direct children of the top container, and
            // only in Parallax+ mode.
            bool parallaxTarget = _parallaxPlus && depth == 0;
            var effZ = new int[children.Count];
            for (int i = 0; i < children.Count; i++) effZ[i] = children.Count - i; // Z-Index absteigend nach Array-Position (erstes Kind oben)
            // minZ and maxZ span the siblings for ParallaxAttr; with n children they are 1 and n.
            int minZ = effZ.Length > 0 ? effZ.Min() : 0;
            int maxZ = effZ.Length > 0 ? effZ.Max() : 0;

            // Containerhöhe (Designpixel) für Prozent-Layout: relativ zum Container
            double cdh = ContainerDesignHeight(children, previewStage);
            // Container-Innenabstand (px)
            double padX = PadPx(container.Style?.PaddingHorizontal) ?? (PadPx(container.Style?.Padding) ?? 0);
            // Padding counts only when given in px, with PaddingHorizontal or PaddingVertical
            // preferred over Padding, else 0. The same values are added to every child's offsets
            // in FreeStyle and AppendStageCss.
            double padY = PadPx(container.Style?.PaddingVertical) ?? (PadPx(container.Style?.Padding) ?? 0);
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                int z = effZ[i];
                // Full-width mapping applies only to the root container's children and turns their
                // horizontal offsets into percentages of the design width. The order lookup uses
                // the child instance as its key.
                sb.Append(await RenderNodeAsync(child, depth + 1, FreeStyle(child, z, order[child], previewStage, parallaxTarget, _fullWidth && depth == 0, cdh, padX, padY), parallax, previewStage, ctx, css, ct, parallaxTarget ? ParallaxAttr(z, minZ, maxZ) : null));
            }

            // Geräte-Overrides der Free-Platzierung (nur ohne Vorschau-Stufe und bei freier Anordnung)
            if (previewStage == null)
            {
                // Tablet and phone placement rules are skipped in preview, where FreeStyle already
                // used the preview stage's values. They are also skipped under auto arrangement,
                // where the ec-arr classes and the span and height rules apply instead.
                if (_arrT == AutoArrangeMode.Free) AppendStageCss(css, container, children, "tablet", 641, 1024, _scope, padX, padY);
                if (_arrP == AutoArrangeMode.Free) AppendStageCss(css, container, children, "phone", 0, 640, _scope, padX, padY);
            }
            // Spans and auto heights are written only for the top container's direct children,
            // matching the ec-arr classes that RenderNodeAsync adds only at depth 0.
            if (depth == 0) { AppendSpanCss(css, children, _scope); AppendAutoHeightCss(css, children, _scope); }
            return sb.ToString();
        }

        // ---------------- Panel-/Container-Rendering ----------------

        // Rendert einen Knoten (Container rekursiv, Panel je Typ) als platzierbares div.
        private async Task<string> RenderNodeAsync(LayoutNode node, int depth, string placementStyle, bool parallax, string previewStage, Panels.PanelRenderContext ctx, StringBuilder css, CancellationToken ct, string parallaxAttr = null)
        {
            // A null node renders as an empty string.
            if (node == null) return string.Empty;

            // Script-Panel: nur auf der Story-Seite und ohne HTML-Sanitizing, wörtlich eingebettet.
            if (string.Equals(node.Type, "script", StringComparison.OrdinalIgnoreCase))
            {
                if (previewStage != null || _renderer.HtmlSanitizingEnabled) return string.Empty; // im Editor bzw. bei aktivem Sanitizing nicht ausgeben
                var scriptBody = node.Content?.Text;
                if (string.IsNullOrWhiteSpace(scriptBody)) return string.Empty;
                // The body is emitted without passing through SanitizeHtml. If it already contains
                // a <script tag it is inserted as is; otherwise it is wrapped, so "init()" becomes
                // "<script>init()</script>".
                return scriptBody.Contains("<script", StringComparison.OrdinalIgnoreCase)
                    ? scriptBody
                    : "<script>" + scriptBody + "</script>";
            }

            bool isContainer = node.IsContainer;

            // Hintergrund-Bild / Hintergrund-Video (aus Media-Archiv)
            string bgUrl = null;
            bool bgIsVideo = false;
            int? bgId = node.Style?.BgImageId;
            // Only positive ids are looked up. A missing file leaves bgUrl null, and the media
            // type decides between a video layer and a div layer below.
            if (bgId.HasValue && bgId.Value > 0)
            {
                var file = await _mediaService.GetFileByIdAsync(bgId.Value);
                bgUrl = file?.GetUrl();
                bgIsVideo = string.Equals(file?.MediaType, "video", StringComparison.OrdinalIgnoreCase);
            }

            // Inhaltshöhe eines Containers (unterste Kante der Direktkinder + Rand)
            double contentHeight = 0;
            // Base coordinates only. A container without positioned children keeps 0. Example:
            // children ending at 400 and 620 give 628.
            if (isContainer && node.Children != null)
            {
                foreach (var ack in node.Children)
                {
                    double ext = (ack.Y ?? 0) + (ack.H ?? 0);
                    if (ext > contentHeight) contentHeight = ext;
                }
                if (contentHeight > 0) contentHeight += 8;
            }
            // Background parallax is limited to top-level containers outside preview.
            bool bgParallax = parallax && isContainer && depth == 0 && previewStage == null;
            // NodeStyleCss.Build returns the node's CSS together with a flag for whether a
            // background element is needed; the CSS goes into the shared builder.
            var (styleDecl, hasBg) = NodeStyleCss.Build(node, bgUrl, isContainer, contentHeight, _scope, bgIsVideo, bgParallax);
            if (styleDecl.Length > 0) css.Append(styleDecl);

            // Gerätevarianten der Style-Eigenschaften als Media-Query
            AppendNodeStageStyle(css, node, isContainer, "tablet", 641, 1024);
            AppendNodeStageStyle(css, node, isContainer, "phone", 0, 640);
            AppendVisibilityCss(css, node, _scope);

            // ec-node, ec-container or ec-panel, and the scoped node class that the node's style,
            // stage and visibility rules target.
            string cssClass = $"ec-node {(isContainer ? "ec-container" : "ec-panel")} {NodeStyleCss.ClassFor(node.Id, _scope)}";
            if (!isContainer) cssClass += IsGrowType(node.Type) ? " ec-grow" : " ec-fit"; // grow: Panel füllt die Box; fit: schrumpft
            if (!isContainer && IsCatalogType(node.Type)) cssClass += " ec-catalog-node"; // Katalog-Panel (Live-Inhalt)
            if (string.Equals(node.Type, "addtocart", StringComparison.OrdinalIgnoreCase)) cssClass += " ec-atc-node"; // Warenkorb-Panel
            if (node.HoverZoom) cssClass += " ec-hover-zoom";   // Zoom beim Überfahren
            if (node.BlurBehind) cssClass += " ec-blur-behind"; // Hintergrund hinter dem Panel weichzeichnen
            if (isContainer && depth == 0) cssClass += ArrClass("d", _arrD) + ArrClass("t", _arrT) + ArrClass("p", _arrP); // Auto-Anordnung je Gerätebereich als Klassen
            var htmlb = new StringBuilder();
            htmlb.Append("<div class=\"").Append(cssClass).Append('"');
            htmlb.Append(" data-ec-node=\"").Append(node.Id).Append('"');
            // Padding data attributes are written for containers only, in px; panels always get 0
            // and no attribute.
            double pad = isContainer ? (PadPx(node.Style?.PaddingHorizontal) ?? (PadPx(node.Style?.Padding) ?? 0)) : 0;
            double padY = isContainer ? (PadPx(node.Style?.PaddingVertical) ?? (PadPx(node.Style?.Padding) ?? 0)) : 0;
            if (pad > 0) htmlb.Append(" data-ec-padx=\"").Append(Num(pad)).Append('"');
            if (padY > 0) htmlb.Append(" data-ec-pady=\"").Append(Num(padY)).Append('"');
            // The placement style comes from FreeStyle; the root and slider pages are rendered
            // without one.
            if (!string.IsNullOrEmpty(placementStyle)) htmlb.Append(" style=\"").Append(placementStyle).Append('"');  // Platzierung je Gerät
            if (!string.IsNullOrEmpty(parallaxAttr)) htmlb.Append(parallaxAttr); // data-ec-parallax / -zoom (Parallax+)

            htmlb.Append('>');

            if (hasBg)
            {
                var bgCls = NodeStyleCss.ClassFor(node.Id, _scope) + "__bg";
                // Background layers use factor 0.12 under Parallax+ and 0.30 otherwise; the video
                // URL is HTML-encoded into src.
                string bgp = bgParallax ? (" data-ec-parallax=\"" + (_parallaxPlus ? "0.12" : "0.30") + "\"") : string.Empty;
                if (bgIsVideo)
                    htmlb.Append("<video class=\"").Append(bgCls).Append('"').Append(bgp).Append(" aria-hidden=\"true\" autoplay muted loop playsinline preload=\"auto\" src=\"").Append(System.Net.WebUtility.HtmlEncode(bgUrl)).Append("\"></video>");
                else
                    htmlb.Append("<div class=\"").Append(bgCls).Append('"').Append(bgp).Append(" aria-hidden=\"true\"></div>");
            }

            if (isContainer)
            {
                // Beyond MaxDepth the container div, its styles and its background are still
                // written; only its children are dropped.
                if (depth < MaxDepth)
                {
                    htmlb.Append(await RenderChildrenAsync(node, depth, parallax, previewStage, ctx, css, ct));
                }
            }
            else
            {
                // Panel-Inhalt
                htmlb.Append("<div class=\"ec-panel-content\">");

                // The if/else chain is checked in order, and the first match wins. Html and blog
                // panels take this branch only when _loc has translations under the plain node id;
                // otherwise they fall through to the registry renderer at the end. Each
                // translation is sanitized and written in the dictionary's enumeration order, so
                // its first entry is the one shown without a language class.
                if ((string.Equals(node.Type, "html", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(node.Type, "blog", StringComparison.OrdinalIgnoreCase))
                    && _loc != null && _loc.TryGetValue(node.Id, out var textTrans) && textTrans.Count > 0)
                {
                    // Text/Blog mit Übersetzungen: eine Version je Sprache; Sichtbarkeit per .ec-lang-xx (CSS oben)
                    htmlb.Append("<div class=\"ec-loc\">");
                    foreach (var kv in textTrans)
                    {
                        _locCodes.Add(kv.Key);
                        htmlb.Append("<div data-ec-lang=\"").Append(kv.Key).Append("\">")
                             .Append(_renderer.SanitizeHtml(kv.Value ?? string.Empty)).Append("</div>");
                    }
                    htmlb.Append("</div>");
                }
                else if (string.Equals(node.Type, "filedownload", StringComparison.OrdinalIgnoreCase)
                    && _loc != null && _loc.TryGetValue(node.Id, out var fdTrans) && fdTrans.Count > 0
                    && node.Content?.FileId != null && node.Content.FileId > 0)
                {
                    // Dateianhang mit Übersetzungen: je Sprache ein Download-Link mit übersetztem Label.
                    var dlFile = await _mediaService.GetFileByIdAsync(node.Content.FileId.Value);
                    var dlUrl = dlFile?.GetUrl();
                    // A file id that resolves to no URL writes nothing for this panel.
                    if (!string.IsNullOrEmpty(dlUrl))
                    {
                        var safeUrl = System.Net.WebUtility.HtmlEncode(dlUrl);
                        htmlb.Append("<div class=\"ec-loc\">");
                        foreach (var kv in fdTrans)
                        {
                            _locCodes.Add(kv.Key);
                            // A blank translation falls back to the file name, then to "Download";
                            // the label is HTML-encoded.
                            var raw = !string.IsNullOrWhiteSpace(kv.Value) ? kv.Value : (dlFile.Name ?? "Download");
                            var lbl = System.Net.WebUtility.HtmlEncode(raw);
                            htmlb.Append("<div data-ec-lang=\"").Append(kv.Key).Append("\">")
                                 .Append("<a class=\"ec-file-download btn btn-secondary\" href=\"").Append(safeUrl).Append("\" download>")
                                 .Append("<i class=\"far fa-file-arrow-down\"></i> ").Append(lbl).Append("</a></div>");
                        }
                        htmlb.Append("</div>");
                    }
                }
                else if (string.Equals(node.Type, "buttonlist", StringComparison.OrdinalIgnoreCase))
                {
                    // A button counts only when it has a label, an href or stored LabelLoc
                    // translations; slot translations alone do not count. An empty result writes
                    // no bar.
                    var btns = (node.Content?.Buttons ?? new List<ButtonItem>())
                        .Where(b => b != null && (!string.IsNullOrWhiteSpace(b.Label) || !string.IsNullOrWhiteSpace(b.Href) || (b.LabelLoc != null && b.LabelLoc.Count > 0)))
                        .ToList();
                    if (btns.Count > 0)
                        htmlb.Append(await BuildButtonBarAsync(node, btns, ct));
                }
                else if (IsLiveType(node.Type))
                {
                    // Live-Panels (Katalog/Newsletter): Platzhalter mit Base64-Konfiguration, Inhalt wird nachgeladen.
                    // Katalog ohne Slider: feste Breite je Spalte (260px).
                    var catCfg = BuildCatalogConfig(node);
                    // Newsletter panels and catalog sliders get a bare placeholder, while static
                    // catalog grids are wrapped at 260px per column. Example: Columns 3 gives
                    // width:780px.
                    if (!IsCatalogType(node.Type) || catCfg.Slider)
                    {
                        htmlb.Append("<div class=\"ec-catalog-ph\" data-ec-cfg=\"").Append(catCfg.ToBase64()).Append("\">")
                            .Append(System.Net.WebUtility.HtmlEncode(CatalogLabel(catCfg))).Append("</div>");
                    }
                    else
                    {
                        int phW = ((catCfg.Columns > 0 ? catCfg.Columns : 4) * 260);
                        htmlb.Append("<div class=\"ec-catalog-fit\" style=\"width:").Append(phW).Append("px\">")
                            .Append("<div class=\"ec-catalog-ph\" data-ec-cfg=\"").Append(catCfg.ToBase64()).Append("\">")
                            .Append(System.Net.WebUtility.HtmlEncode(CatalogLabel(catCfg))).Append("</div></div>");
                    }
                }
                else if (string.Equals(node.Type, "addtocart", StringComparison.OrdinalIgnoreCase))
                {
                    // Anzeigemodus „product" mit Produkt: Produktkachel samt Button (Position wählbar); sonst nur der Button.
                    bool productMode = string.Equals(node.Content?.DisplayMode, "product", StringComparison.OrdinalIgnoreCase)
                        && (node.Content?.ProductId ?? 0) > 0;
                    if (productMode)
                    {
                        // The product tile reuses the catalog placeholder with a one-item manual
                        // product list.
                        var tileCfg = new Services.Catalog.CatalogPanelConfig { Kind = "productlist", Picking = "manual", ProductIds = new[] { node.Content.ProductId.Value }, MaxItems = 1, Columns = 1, Rows = 0, Slider = false };
                        var tilePos = (node.Content?.TileButtonPos ?? "bottom").Trim().ToLowerInvariant();
                        // Only top, left and right are accepted; anything else, including a
                        // missing value, becomes bottom.
                        if (tilePos != "top" && tilePos != "left" && tilePos != "right") tilePos = "bottom";
                        htmlb.Append("<div class=\"ec-atc-product ec-atc-product--").Append(tilePos).Append("\">")
                            .Append("<div class=\"ec-atc-tile\">")
                            .Append("<div class=\"ec-catalog-ph\" data-ec-cfg=\"").Append(tileCfg.ToBase64()).Append("\">")
                            .Append(System.Net.WebUtility.HtmlEncode("[Produkt]")).Append("</div>")
                            .Append("</div>");
                        AppendAddToCartButton(htmlb, node);
                        htmlb.Append("</div>");
                    }
                    else
                    {
                        // Outside product mode the wrapper maps ButtonJustify to justify-content
                        // and ButtonAlign to align-items directly.
                        var justify = JustifyCss(node.Content?.ButtonJustify);
                        var align = AlignCss(node.Content?.ButtonAlign);
                        AppendAddToCartButton(htmlb, node, " style=\"justify-content:" + justify + ";align-items:" + align + "\"");
                    }
                }
                else if (string.Equals(node.Type, "productdetail", StringComparison.OrdinalIgnoreCase)
                    && (node.Content?.ProductId ?? 0) > 0)
                {
                    // Produktdetail: Platzhalter mit Konfiguration für das gewählte Produkt, Inhalt wird nachgeladen.
                    var detailCfg = new Services.Catalog.CatalogPanelConfig { Kind = "productdetail", Picking = "manual", ProductIds = new[] { node.Content.ProductId.Value }, MaxItems = 1, Columns = 1, Rows = 0, Slider = false };
                    // A productdetail node without a positive ProductId falls through to the
                    // registry renderer.
                    htmlb.Append("<div class=\"ec-catalog-ph\" data-ec-cfg=\"").Append(detailCfg.ToBase64()).Append("\">")
                        .Append(System.Net.WebUtility.HtmlEncode("[Produkt-Detail]")).Append("</div>");
                }
                else if (string.Equals(node.Type, "story", StringComparison.OrdinalIgnoreCase)
                    && (node.Content?.EmbedStoryId ?? 0) > 0)
                {
                    // Story-Panel: eingebettete Story inline rendern (eigene CSS-Blöcke werden hier gesammelt)
                    var (embHtml, embCss) = await _renderer.BuildHtmlAsync(node.Content.EmbedStoryId.Value, ctx.LanguageId, ct);
                    // Embedded story CSS goes into the shared builder and is sanitized with the
                    // rest at the end; only the HTML is wrapped.
                    if (!string.IsNullOrEmpty(embCss)) css.Append(embCss);
                    if (!string.IsNullOrEmpty(embHtml)) htmlb.Append("<div class=\"qualara-easycreator-story ec-embed-story\">").Append(embHtml).Append("</div>");
                }
                else if (string.Equals(node.Type, "text", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(node.Type, "textblock", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(node.Type, "image", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(node.Type, "logo", StringComparison.OrdinalIgnoreCase))
                {
                    // Mehrsprachige Registry-Panels: mit Übersetzungen je Sprache einmal rendern, sonst einfach
                    await BakeRegistryLeafAsync(htmlb, node, ctx, ct);
                }
                else
                {
                    // Fallback for all other types, including html or blog without translations.
                    // Unknown types leave an empty content div.
                    var renderer = _registry.Get(node.Type);
                    if (renderer != null)
                    {
                        var html = await renderer.RenderAsync(node, ctx, ct);
                        if (!string.IsNullOrEmpty(html)) htmlb.Append(_renderer.SanitizeHtml(html));
                    }
                }

                htmlb.Append("</div>");
            }

            htmlb.Append("</div>");
            return htmlb.ToString();
        }

        // ---------------- Größe/Position ----------------

        // Design-Breite je Gerät (px).
        private static int DesignWidth(string stage) => stage == "phone" ? 390 : stage == "tablet" ? 834 : 1280;

        // ---------------- Free-Layout: absolute Platzierung je Node ----------------

        private static string FreeStyle(LayoutNode node, int z, int order, string stage, bool parallaxTarget, bool fullWidthMap, double containerDh, double padX = 0, double padY = 0)
        {
            // Base coordinates are used unless stage is tablet or phone, where EffStage applies
            // the inheritance chain.
            double x, y;
            double? W, H;

            if (stage == "tablet")
            {
                (x, y, W, H) = EffStage(node, "tablet");
            }
            else if (stage == "phone")
            {
                (x, y, W, H) = EffStage(node, "phone");
            }
            else
            {
                (x, y, W, H) = (node.X ?? 0, node.Y ?? 0, node.W, node.H);
            }

            // designW is the reference for horizontal percentages and right offsets.
            var designW = DesignWidth(stage);
            double w = W != null && W >= 20 ? W.Value : 300;                           // Breite mind. 20px, sonst 300 Design-Pixel
            // A missing height is 0, so AppendAxis writes no height and the element sizes to its
            // content.
            double h = H.GetValueOrDefault() > 6000 ? 600 : H.GetValueOrDefault();    // Höhen über 6000 gelten als ungültig → 600

            var sb = new StringBuilder();
            sb.Append("position:absolute;");
            // Anker aus dem effektiven Eindruck (Default = Basis)
            (bool anchL, bool anchR, bool anchT, bool anchB) = EffAnchor(node, stage);
            // Horizontal: bei voller Breite prozentual zur Design-Breite
            AppendAxis(sb, "left", "right", "width", x, w, designW, anchL, anchR, fullWidthMap, true, false, padX, padX);
            // Wachsende Panels: oben verankert, min-height statt height
            var growType = IsGrowType(node.Type);
            // Grow types ignore the top and bottom anchors and always pin to the top, because
            // their height is only a minimum.
            bool pinTop = growType ? true : anchT;
            bool pinBot = growType ? false : anchB;
            // Ohne Anker: oben
            if (!pinTop && !pinBot) pinTop = true;
            // Vertical positions stay in px, since usePercent is false. containerDh only matters
            // for bottom-pinned nodes, where it gives the bottom offset. Example: containerDh 800,
            // y 600 and h 150 with a bottom anchor give bottom:50px.
            AppendAxis(sb, "top", "bottom", growType ? "min-height" : "height", y, h, containerDh, pinTop, pinBot, false, false, false, padY, padY);
            // order als Tiebreaker bei gleichem z-index
            sb.Append("z-index:").Append(z).Append(';');
            sb.Append("order:").Append(order);
            // Parallax+ und Rotation: gemeinsamer transform (--ec-parallax-y / --ec-zoom)
            bool rot = Math.Abs(node.Rotation) > 0.01;
            // Parallax targets always get the combined transform, even without rotation, so that
            // --ec-parallax-y and --ec-zoom take effect. Rotations of 0.01 degrees or less count
            // as none.
            if (parallaxTarget || rot) { var dr = rot ? node.Rotation : 0.0; sb.Append(";transform:translateY(var(--ec-parallax-y,0)) rotate(").Append(dr.ToString("0.#", CultureInfo.InvariantCulture)).Append("deg) scale(var(--ec-zoom,1))"); }
            return sb.ToString();
        }

        /// <summary>
        /// Px and Num format with one decimal in the invariant culture, so 12.34 gives "12.3px"
        /// whatever the server locale.
        /// </summary>
        private static string Px(double v) => v.ToString("0.#", CultureInfo.InvariantCulture) + "px";
        /// <summary>
        /// Returns null for missing, non-px or non-positive values, so callers can fall back with
        /// ??. Example: PaddingHorizontal 2em returns null, and Padding is used instead.
        /// </summary>
        private static double? PadPx(Dim d) => d != null && d.Value != null && (d.Unit ?? "px") == "px" && d.Value.Value > 0 ? (double)d.Value.Value : null;
        private static string Num(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        // Eine Achse (Position + Größe) zwischen Start-/Endanker absolut positionieren; Prozent gegen die Containergröße (Designpixel).

        private static void AppendAxis(StringBuilder sb, string startProp, string endProp, string sizeProp, double pos, double size, double total, bool anchorStart, bool anchorEnd, bool usePercent, bool isHorizontal, bool important, double padStart = 0, double padEnd = 0)
        {
            // posEnd is the distance from the far edge and is never negative. Example: a
            // left-anchored horizontal axis with pos 100, size 300, total 1280, no percent and no
            // padding gives left:clamp(0px,100px,calc(100% - 50px)); width:300px;
            // max-width:calc(100% - 100px). With both anchors the right offset is 880px and no
            // width is written.
            string bang = important ? "!important" : string.Empty;
            double posEnd = Math.Max(0d, total - (pos + size));
            double padTotal = padStart + padEnd;

            // In percent mode offsets become ratios of total, so 100 of 1280 gives
            // calc(100/1280*100%); sizes stay in px. A total of 0 forces px.
            string Expr(double val) => usePercent && total > 0 ? Num(val) + "/" + Num(total) + "*100%" : Px(val);
            // Padding is added on top of the offset; pad 20 gives calc(100/1280*100% + 20px).
            string V(double val, double pad) => pad > 0 ? "calc(" + Expr(val) + " + " + Px(pad) + ")" : (usePercent && total > 0 ? "calc(" + Expr(val) + ")" : Px(val));
            string Pos(double val, double pad) => isHorizontal ? "clamp(0px," + V(val, pad) + ",calc(100% - 50px))" : V(val, pad); // horizontal bleiben mind. 50px sichtbar
            // The element's maximum width is 100% minus its offset and both paddings, so it does
            // not run past the container edge.
            string MaxW(double dist) => "max-width:calc(100% - " + Expr(dist) + (padTotal > 0 ? " - " + Px(padTotal) : string.Empty) + ")";

            if (anchorStart && anchorEnd)
            {
                sb.Append(startProp).Append(':').Append(Pos(pos, padStart)).Append(bang).Append(';');
                sb.Append(endProp).Append(':').Append(Pos(posEnd, padEnd)).Append(bang).Append(';');
                return; // Größe stretcht dazwischen
            }

            // End-anchored only: the offset is measured from the end edge, and the size is in px.
            if (anchorEnd)
            {
                sb.Append(endProp).Append(':').Append(Pos(posEnd, padEnd)).Append(bang).Append(';');
                if (size > 0)
                {
                    sb.Append(sizeProp).Append(':').Append(Px(size)).Append(bang).Append(';');
                    if (isHorizontal) sb.Append(MaxW(posEnd)).Append(bang).Append(';');
                }
            }
            else
            {
                // Start-anchored or unanchored: the offset is measured from the start edge. A zero
                // size writes neither size nor max-width.
                sb.Append(startProp).Append(':').Append(Pos(pos, padStart)).Append(bang).Append(';');
                if (size > 0)
                {
                    sb.Append(sizeProp).Append(':').Append(Px(size)).Append(bang).Append(';');
                    if (isHorizontal) sb.Append(MaxW(pos)).Append(bang).Append(';');
                }
            }
        }

        // Free-Platzierung eines Geräts als Media-Query-Regeln: Container-Mindesthöhe und absolute Position je Direktkind.
        private static void AppendStageCss(StringBuilder css, LayoutNode container, IList<LayoutNode> children, string stage, int minW, int maxW, string scope, double padX = 0, double padY = 0)
        {
            // No media block is written unless some child has its own coordinates for this stage.
            // Phone checks only Phone* values, so tablet-only values produce no phone rules.
            if (children == null || children.Count == 0) return;
            if (!children.Any(c => HasStage(c, stage))) return;

            // A minW of 0 means the band has no lower bound, as for phone.
            css.Append(minW > 0 ? "@media (min-width:" + minW.ToString() + "px) and (max-width:" + maxW.ToString() + "px){" : "@media (max-width:" + maxW.ToString() + "px){");
            var ci = CultureInfo.InvariantCulture;
            string selector = NodeStyleCss.ClassFor(container.Id, scope);

            // The stage content height is the lowest effective bottom edge plus 8px.
            double contentH = 0;
            foreach (var sub in children)
            {
                var (_, sy, _, sh) = EffStage(sub, stage);
                double bo = sy + (sh ?? 0);
                if (bo > contentH) contentH = bo;
            }
            contentH += 8;

            var minH = container.Style?.MinHeight;
            double minPx = minH != null && minH.Value != null ? (double)minH.Value.Value : 0;
            // A non-px MinHeight is written as its value plus unit. Otherwise the container gets
            // the larger of 360px (or its px MinHeight) and the content height. Examples: children
            // ending at 500 give 508px, children ending at 200 give 360px, and MinHeight 600px
            // gives 600px.
            string minDecl = minH != null && minH.Value != null && (minH.Unit ?? "px") != "px"
                ? (minH.Value.Value.ToString("0.#", ci) + minH.Unit)
                : Px(Math.Max(minPx > 0 ? minPx : 360.0, contentH));   // px/ohne Angabe: mind. 360px bzw. Inhaltshöhe

            // display:block and height:auto override the container's base rules within this band.
            css.Append(".qualara-easycreator-story .").Append(selector).Append("{display:block!important;height:auto!important;min-height:").Append(minDecl).Append("!important}");

            int designW = DesignWidth(stage);
            // designH has no 8px margin, unlike contentH; it only feeds bottom offsets.
            double designH = ContainerDesignHeight(children, stage);
            foreach (var child in children)
            {
                var (eff_x, eff_y, eff_w, eff_h) = EffStage(child, stage);
                string panelSel = ".qualara-easycreator-story ." + NodeStyleCss.ClassFor(child.Id, scope);
                css.Append(panelSel).Append("{position:absolute!important;");
                (bool aL, bool aR, bool aT, bool aB) = EffAnchor(child, stage);
                // Every rule here is !important, which lets it win over the inline placement style
                // that FreeStyle writes with base values. Horizontal offsets stay in px against
                // the stage design width, and a missing width counts as 0, so no width is written.
                AppendAxis(css, "left", "right", "width", eff_x, eff_w ?? 0, designW, aL, aR, false, true, true, padX, padX);
                bool grow = IsGrowType(child.Type);
                bool topPin = grow ? true : aT;
                bool botPin = grow ? false : aB;
                if (!topPin && !botPin) topPin = true; // kein Anker → oben
                AppendAxis(css, "top", "bottom", grow ? "min-height" : "height", eff_y, eff_h ?? 0, designH, topPin, botPin, false, false, true, padY, padY);
                css.Append("margin:0!important}");
            }
            css.Append('}');  // schließt media
        }

        /// <summary>
        /// Wraps this stage's style delta in the same width band as placement. Nothing is written
        /// when the stage style is missing or matches the base.
        /// </summary>
        private void AppendNodeStageStyle(StringBuilder css, LayoutNode node, bool isContainer, string stage, int minW, int maxW)
        {
            // Any stage other than tablet reads PhoneStyle.
            var st = stage == "tablet" ? node.TabletStyle : node.PhoneStyle;
            var delta = StyleDelta(st, node.Style); // Geräte-Style über der geerbten Basis
            if (delta == null) return;
            string decl = NodeStyleCss.StyleInner(delta, isContainer, 0, false);
            if (string.IsNullOrEmpty(decl)) return;
            css.Append(minW > 0 ? "@media (min-width:" + minW.ToString() + "px) and (max-width:" + maxW.ToString() + "px){" : "@media (max-width:" + maxW.ToString() + "px){");
            css.Append('.').Append(NodeStyleCss.ClassFor(node.Id, _scope)).Append('{').Append(decl).Append("}}");
        }

        // Übersteuerte Eigenschaften des Geräteeindrucks gegenüber der geerbten Basis (Felder, die der Eindruck nicht trägt, bleiben bei der Basis).
        private static NodeStyle StyleDelta(NodeStyle stage, NodeStyle baseStyle)
        {
            // Returns null when no stage style exists or nothing differs, so the caller writes no
            // rule.
            if (stage == null) return null;
            if (baseStyle == null) baseStyle = new NodeStyle();
            var delta = new NodeStyle(); bool any = false;
            if (!DimEq(stage.BorderRadius, baseStyle.BorderRadius)) { delta.BorderRadius = stage.BorderRadius; any = true; }
            var baseV = baseStyle.PaddingVertical ?? baseStyle.Padding;
            var baseH = baseStyle.PaddingHorizontal ?? baseStyle.Padding;
            var stVert = stage.PaddingVertical ?? stage.Padding ?? baseV;
            var stHor = stage.PaddingHorizontal ?? stage.Padding ?? baseH;
            // Padding axes are copied together: if either resolved axis differs, both are set.
            // Example: base Padding 10px with tablet PaddingVertical 20px gives vertical 20px and
            // horizontal 10px.
            if (!DimEq(stVert, baseV) || !DimEq(stHor, baseH)) { delta.PaddingVertical = stVert; delta.PaddingHorizontal = stHor; any = true; }
            if (!DimEq(stage.Gap, baseStyle.Gap)) { delta.Gap = stage.Gap; any = true; }
            if (!DimEq(stage.MinHeight, baseStyle.MinHeight)) { delta.MinHeight = stage.MinHeight; any = true; }
            if (!DimEq(stage.MaxHeight, baseStyle.MaxHeight)) { delta.MaxHeight = stage.MaxHeight; any = true; }
            if (!DimEq(stage.MinWidth, baseStyle.MinWidth)) { delta.MinWidth = stage.MinWidth; any = true; }
            if (!DimEq(stage.MaxWidth, baseStyle.MaxWidth)) { delta.MaxWidth = stage.MaxWidth; any = true; }
            // Colour and opacity also travel as a pair. Colours compare trimmed and
            // case-insensitively; opacities compare within 0.001, with a missing value counting as
            // 1.
            if (!StrEq(stage.BgColor, baseStyle.BgColor) || !DblEq(stage.BgOpacity, baseStyle.BgOpacity)) { delta.BgColor = stage.BgColor; delta.BgOpacity = stage.BgOpacity; any = true; }
            return any ? delta : null;
        }

        private static bool DimEq(Dim a, Dim b)
        {
            // Two missing values are equal, and a missing unit counts as px, so 10 with no unit
            // equals 10px.
            decimal? av = a?.Value, bv = b?.Value;
            if (av != bv) return false;
            if (av == null) return true;
            return (a.Unit ?? "px") == (b.Unit ?? "px");
        }
        private static bool StrEq(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        private static bool DblEq(double? a, double? b) => Math.Abs((a ?? 1) - (b ?? 1)) < 0.001;

        // Hat der Knoten eigene Position/Größe für dieses Gerät?
        private static bool HasStage(LayoutNode c, string stage) =>
            stage == "tablet" ? (c.TabletX != null || c.TabletY != null || c.TabletW != null || c.TabletH != null) :
                                (c.PhoneX  != null || c.PhoneY != null || c.PhoneW  != null || c.PhoneH != null);

        // Wirksame Position/Größe eines Geräteeindrucks (Phone erbt Tablet → Desktop, je Eigenschaft).
        private static (double x, double y, double? w, double? h) EffStage(LayoutNode c, string stage)
        {
            // Each coordinate inherits separately. Example: phone with only PhoneX set takes y
            // from TabletY, or from Y when that is missing too. Missing positions end at 0, while
            // missing sizes stay null.
            if (stage == "tablet")
                return (c.TabletX ?? c.X ?? 0, c.TabletY ?? c.Y ?? 0, c.TabletW ?? c.W, c.TabletH ?? c.H);
            return (c.PhoneX ?? c.TabletX ?? c.X ?? 0, c.PhoneY ?? c.TabletY ?? c.Y ?? 0, c.PhoneW ?? c.TabletW ?? c.W, c.PhoneH ?? c.TabletH ?? c.H);
        }
        // Wirksame Anker je Gerät (eigene Anker nur mit Custom-Flag; Phone erbt Tablet → Desktop)
        private static (bool eL, bool eR, bool eT, bool eB) EffAnchor(LayoutNode n, string stage)
        {
            // Stage anchors count only when their Custom flag is set; otherwise the next level's
            // anchors are used.
            if (stage == "tablet") return n.TabletAnchorCustom
                ? (n.TabletAnchorLeft, n.TabletAnchorRight, n.TabletAnchorTop, n.TabletAnchorBottom) : (n.AnchorLeft, n.AnchorRight, n.AnchorTop, n.AnchorBottom);
            if (stage == "phone")
            {
                if (n.PhoneAnchorCustom) return (n.PhoneAnchorLeft, n.PhoneAnchorRight, n.PhoneAnchorTop, n.PhoneAnchorBottom);
                if (n.TabletAnchorCustom) return (n.TabletAnchorLeft, n.TabletAnchorRight, n.TabletAnchorTop, n.TabletAnchorBottom);
                return (n.AnchorLeft, n.AnchorRight, n.AnchorTop, n.AnchorBottom);
            }
            return (n.AnchorLeft, n.AnchorRight, n.AnchorTop, n.AnchorBottom);
        }

        // Knoten je Gerätebereich ausblenden
        private static void AppendVisibilityCss(StringBuilder css, LayoutNode node, string scope)
        {
            // Each hidden band gets its own media rule, using the same width bands as placement.
            if (node.VisibleDesktop && node.VisibleTablet && node.VisiblePhone) return; // nichts zu unterdrücken
            var cls = NodeStyleCss.ClassFor(node.Id, scope);
            void Hide(string media) => css.Append(media).Append("{.qualara-easycreator-story:not(.ec-edit-preview) .ec-node.").Append(cls).Append("{display:none!important}}");
            // in der Editor-Vorschau (.ec-edit-preview) bleiben ausgeblendete Knoten sichtbar
            if (!node.VisibleDesktop) Hide("@media (min-width:1025px)");
            if (!node.VisibleTablet) Hide("@media (min-width:641px) and (max-width:1024px)");
            if (!node.VisiblePhone) Hide("@media (max-width:640px)");
        }

        /// <summary>
        /// Maximum bottom edge of the children in design pixels for the given stage; any stage
        /// other than tablet or phone uses base values. A null or empty list gives 0, and no bottom
        /// margin is added.
        /// </summary>
        private static double ContainerDesignHeight(IList<LayoutNode> children, string stage)
        {
            double h = 0;
            var list = children ?? new List<LayoutNode>();
            foreach (var c in list)
            {
                double eff_y, eff_h;
                if (stage == "tablet" || stage == "phone")
                { var (_, ty, _, th) = EffStage(c, stage); eff_y = ty; eff_h = th ?? 0; }
                else { eff_y = c.Y ?? 0; eff_h = c.H ?? 0; }
                double bo = eff_y + eff_h;
                if (bo > h) h = bo;
            }
            return h;
        }
    }
}
