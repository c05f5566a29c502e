using System.Collections.Generic;
using System.Linq;
using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Models
{
    /// <summary>
    /// Mapping und Validierung zwischen dem editierbaren NodeModel und dem
    /// generischen Domänen-LayoutNode. Das Node-Modell trägt inzwischen
    /// den vollen Stil- und Inhaltssatz, daher ist das Mapping weitgehend 1:1.
    /// </summary>
    public static class LayoutEditorMapper
    {
        /// <summary>Vordefinierte Button-Plätze eines Panels.</summary>
        public const int ButtonSlots = 1;

        /// <summary>Vordefinierte Bildplätze eines Panels.</summary>
        public const int PictureSlots = 12;

        // ---------- Editor-Wurzel -> Dokument --------------------------------

        public static LayoutDocument ToDocument(NodeModel root)
        {
            // The document version is fixed at 1; only the root node is taken from the editor.
            var doc = new LayoutDocument { Version = 1 };
            // A null editor root becomes an empty container with id "root", so the document always
            // has a root node; ToView later recognises that id to apply its padding default.
            doc.Root = ToDomain(root ?? new NodeModel { Id = "root", Kind = "container", Type = "container" });
            return doc;
        }

        // ---------- Editor -> Domain -----------------------------------------

        public static LayoutNode ToDomain(NodeModel m)
        {
            var n = new LayoutNode
            {
                Id = string.IsNullOrWhiteSpace(m.Id) ? NodeTree.NewId() : m.Id,
                Kind = m.IsContainer ? "container" : "panel",
                Type = m.IsContainer ? "container" : (m.Type ?? "html"),
                AnchorH = m.AnchorH ?? "left",
                AnchorV = m.AnchorV ?? "top",
                ColSpan = SpanClamp(m.ColSpan),
                TabletColSpan = SpanClamp(m.TabletColSpan),
                PhoneColSpan = SpanClamp(m.PhoneColSpan),
                RowSpan = Clamp(m.RowSpan),
                ClampToGrid = m.ClampToGrid,
                X = m.X, Y = m.Y, W = SaneW(m.W), H = SaneH(m.H),
                TabletX = m.TabletX, TabletY = m.TabletY, TabletW = SaneW(m.TabletW), TabletH = SaneH(m.TabletH),
                PhoneX = m.PhoneX, PhoneY = m.PhoneY, PhoneW = SaneW(m.PhoneW), PhoneH = SaneH(m.PhoneH),
                Style = ToDomainStyle(m.Style),
                TabletStyle = ToDomainStyleOverride(m.TabletStyle),
                PhoneStyle = ToDomainStyleOverride(m.PhoneStyle),
                ZIndex = m.ZIndex, Rotation = m.Rotation, HoverZoom = m.HoverZoom, BlurBehind = m.BlurBehind,
                AnchorLeft = m.AnchorLeft, AnchorRight = m.AnchorRight, AnchorTop = m.AnchorTop, AnchorBottom = m.AnchorBottom,
                TabletAnchorCustom = true,
                TabletAnchorLeft = m.TabletAnchorLeft, TabletAnchorRight = m.TabletAnchorRight,
                TabletAnchorTop = m.TabletAnchorTop, TabletAnchorBottom = m.TabletAnchorBottom,
                PhoneAnchorCustom = true,
                PhoneAnchorLeft = m.PhoneAnchorLeft, PhoneAnchorRight = m.PhoneAnchorRight,
                PhoneAnchorTop = m.PhoneAnchorTop, PhoneAnchorBottom = m.PhoneAnchorBottom,
                VisibleDesktop = m.VisibleDesktop, VisibleTablet = m.VisibleTablet, VisiblePhone = m.VisiblePhone,
                Content = ToDomainContent(m.Type, m.Content)
            };

            // Children are mapped depth-first in list order and appended to n.Children; a null
            // list gives a node without children.
            if (m.Children != null)
                foreach (var c in m.Children)
                    n.Children.Add(ToDomain(c));

            return n;
        }

        /// <summary>
        /// Each value/unit pair becomes a Dim, or null when the value is null; the border radius is
        /// always stored in px, the background colour only while UseBgColor is set and the colour
        /// is not blank, and a BgImageId of 0 or less becomes null.
        /// </summary>
        private static NodeStyle ToDomainStyle(StyleModel s)
        {
            // A missing style is mapped like a default StyleModel, so the result is never null.
            s ??= new StyleModel();
            return new NodeStyle
            {
                BorderRadius = Dim(s.BorderRadiusValue, "px"),
                BgColor = s.UseBgColor ? s.BgColor.NullEmptyTrim() : null,
                Padding = Dim(s.PaddingValue, s.PaddingUnit),
                PaddingVertical = Dim(s.PaddingVerticalValue, s.PaddingVerticalUnit),
                PaddingHorizontal = Dim(s.PaddingHorizontalValue, s.PaddingHorizontalUnit),
                Gap = Dim(s.GapValue, s.GapUnit),
                MinHeight = Dim(s.MinHeightValue, s.MinHeightUnit),
                MaxHeight = Dim(s.MaxHeightValue, s.MaxHeightUnit),
                MinWidth = Dim(s.MinWidthValue, s.MinWidthUnit),
                MaxWidth = Dim(s.MaxWidthValue, s.MaxWidthUnit),
                BgImageId = s.BgImageId is > 0 ? s.BgImageId : null,
                BgImageSize = s.BgImageSize.NullEmptyTrim(),
                BgImagePosition = s.BgImagePosition.NullEmptyTrim(),
                BgOpacity = s.BgOpacity,
                GlassEffect = s.GlassEffect
            };
        }

        /// <summary>Tablet-/Handy-Override: panelspezifische Werte, geteilter Hintergrund bleibt leer.</summary>
        private static NodeStyle ToDomainStyleOverride(StyleModel s)
        {
            // No override stays null, which ToView reads as "show the desktop style" for that
            // device.
            if (s == null) return null;
            // The override uses the same value/unit mapping as the desktop style; afterwards the
            // background image settings and the glass effect are cleared, while BgColor and
            // BgOpacity are kept.
            var o = ToDomainStyle(s);
            o.BgImageId = null;
            o.BgImageSize = null;
            o.BgImagePosition = null;
            o.GlassEffect = false;
            return o;
        }

        /// <summary>
        /// Strings are trimmed with blank ones turned into null, numeric ids of 0 or less become
        /// null, and CSV id lists become integer lists. The type is the editor's raw panel type,
        /// compared case-insensitively, and only decides which button and image fields are written.
        /// </summary>
        private static NodeContent ToDomainContent(string type, ContentModel c)
        {
            // A missing content model is mapped like an empty one.
            c ??= new ContentModel();
            // Html and Text are copied untrimmed so whitespace in user content survives;
            // SliderInterval keeps 0, while the other numbers must be positive to be stored.
            var o = new NodeContent
            {
                Html = c.Html,
                Text = c.Text,
                Title = c.Title.NullEmptyTrim(),
                Subtitle = c.Subtitle.NullEmptyTrim(),
                TitleSize = c.TitleSize.NullEmptyTrim(),
                SubtitleSize = c.SubtitleSize.NullEmptyTrim(),
                TextSize = c.TextSize.NullEmptyTrim(),
                TitleFont = c.TitleFont.NullEmptyTrim(),
                SubtitleFont = c.SubtitleFont.NullEmptyTrim(),
                TextFont = c.TextFont.NullEmptyTrim(),
                UseTitleColor = c.UseTitleColor,
                UseSubtitleColor = c.UseSubtitleColor,
                UseTextColor = c.UseTextColor,
                TitleColor = c.TitleColor.NullEmptyTrim(),
                SubtitleColor = c.SubtitleColor.NullEmptyTrim(),
                TextColor = c.TextColor.NullEmptyTrim(),
                TitleAlign = c.TitleAlign.NullEmptyTrim(),
                SubtitleAlign = c.SubtitleAlign.NullEmptyTrim(),
                TextAlign = c.TextAlign.NullEmptyTrim(),
                ImageId = c.ImageId is > 0 ? c.ImageId : null,
                Alt = c.Alt.NullEmptyTrim(),
                Href = c.Href.NullEmptyTrim(),
                Url = c.Url.NullEmptyTrim(),
                VideoSource = c.VideoSource.NullEmptyTrim(),
                VideoAutoplay = c.VideoAutoplay,
                VideoLoop = c.VideoLoop,
                Query = c.Query.NullEmptyTrim(),
                MapType = c.MapType.NullEmptyTrim(),
                MapClick = c.MapClick.NullEmptyTrim(),
                MapClickUrl = c.MapClickUrl.NullEmptyTrim(),
                MapZoom = c.MapZoom,
                FileId = c.FileId is > 0 ? c.FileId : null,
                Label = c.Label.NullEmptyTrim(),
                TopicId = c.TopicId is > 0 ? c.TopicId : null,
                EmbedStoryId = c.EmbedStoryId is > 0 ? c.EmbedStoryId : null,
                CategoryId = c.CategoryId is > 0 ? c.CategoryId : null,
                ManufacturerId = c.ManufacturerId is > 0 ? c.ManufacturerId : null,
                PickingType = c.PickingType.NullEmptyTrim(),
                MaxItems = c.MaxItems is > 0 ? c.MaxItems : null,
                Columns = c.Columns is > 0 ? c.Columns : null,
                Rows = c.Rows is > 0 ? c.Rows : null,
                ManualProductIds = ParseIds(c.ManualProductIdsCsv),
                ManufacturerIds = ParseIds(c.ManufacturerIdsCsv),
                AsSlider = c.AsSlider,
                SliderInterval = c.SliderInterval is >= 0 ? c.SliderInterval : null,
                SliderMode = c.SliderMode.NullEmptyTrim(),
                ImageFit = c.ImageFit.NullEmptyTrim(),
                AllowMaximize = c.AllowMaximize,
                ProductId = c.ProductId is > 0 ? c.ProductId : null,
                CartExclusive = c.CartExclusive,
                CartForward = c.CartForward,
                DisplayMode = c.DisplayMode.NullEmptyTrim(),
                TileButtonPos = c.TileButtonPos.NullEmptyTrim()
            };

            // Button lists keep only non-null buttons with a label or a link; e.g. six editor rows
            // of which two are filled produce a list of two ButtonItems.
            if (string.Equals(type, "buttonlist", System.StringComparison.OrdinalIgnoreCase) && c.Buttons != null)
            {
                // Label and link are trimmed but stay null when missing, per-language labels go
                // through LocFromLocales, and a missing button style falls back to "primary".
                o.Buttons = c.Buttons
                    .Where(b => b != null && (!string.IsNullOrWhiteSpace(b.Label) || !string.IsNullOrWhiteSpace(b.Href)))
                    .Select(b => new ButtonItem
                    {
                        Label = b.Label?.Trim(),
                        LabelLoc = LocFromLocales(b.Locales),
                        Href = b.Href?.Trim(),
                        Style = b.Style ?? "primary",
                        UseBgColor = b.UseBgColor,
                        BgColor = b.BgColor.NullEmptyTrim(),
                        UseBorderColor = b.UseBorderColor,
                        BorderColor = b.BorderColor.NullEmptyTrim(),
                        UseTextColor = b.UseTextColor,
                        TextColor = b.TextColor.NullEmptyTrim(),
                        NewTab = b.NewTab,
                        WidthPx = b.WidthPx is > 0 ? b.WidthPx : null,
                        HeightPx = b.HeightPx is > 0 ? b.HeightPx : null,
                        FontSize = b.FontSize.NullEmptyTrim(),
                        FontFamily = b.FontFamily.NullEmptyTrim()
                    })
                    .ToList();
                // Row layout is written only for button lists; ButtonGap keeps 0 but drops
                // negative values.
                o.ButtonDir = c.ButtonDir.NullEmptyTrim();
                o.ButtonJustify = c.ButtonJustify.NullEmptyTrim();
                o.ButtonAlign = c.ButtonAlign.NullEmptyTrim();
                o.ButtonGap = c.ButtonGap is >= 0 ? c.ButtonGap : null;
            }

            // Only picture sliders store their image ids; for every other type ImageIds is left
            // unset.
            if (string.Equals(type, "pictureslider", System.StringComparison.OrdinalIgnoreCase))
                o.ImageIds = ParseIds(c.ImageIdsCsv);

            // Add-to-cart panels keep justify and align even without a cart button; direction and
            // gap stay unset for them.
            if (string.Equals(type, "addtocart", System.StringComparison.OrdinalIgnoreCase))
            {
                o.ButtonJustify = c.ButtonJustify.NullEmptyTrim();
                o.ButtonAlign = c.ButtonAlign.NullEmptyTrim();
            }
            // The single cart button is stored as a one-element Buttons list, which is where
            // ToViewContent reads it back as CartButton; Href and NewTab are not copied for it.
            if (string.Equals(type, "addtocart", System.StringComparison.OrdinalIgnoreCase) && c.CartButton != null)
            {
                var cb = c.CartButton;
                o.Buttons = new List<ButtonItem>
                {
                    new ButtonItem
                    {
                        Label = cb.Label?.Trim(),
                        LabelLoc = LocFromLocales(cb.Locales),
                        Style = cb.Style ?? "primary",
                        UseBgColor = cb.UseBgColor,
                        BgColor = cb.BgColor.NullEmptyTrim(),
                        UseBorderColor = cb.UseBorderColor,
                        BorderColor = cb.BorderColor.NullEmptyTrim(),
                        UseTextColor = cb.UseTextColor,
                        TextColor = cb.TextColor.NullEmptyTrim(),
                        WidthPx = cb.WidthPx is > 0 ? cb.WidthPx : null,
                        HeightPx = cb.HeightPx is > 0 ? cb.HeightPx : null,
                        FontSize = cb.FontSize.NullEmptyTrim(),
                        FontFamily = cb.FontFamily.NullEmptyTrim()
                    }
                };
            }

            return o;
        }

        // ---------- Domain -> Editor -----------------------------------------

        public static NodeModel ToView(LayoutNode n)
        {
            // Builds the editor model for one domain node and recurses into its children. Spans
            // are clamped on this side too, so out-of-range stored values reach the editor as 1..6
            // and 1..3, e.g. ColSpan 0 becomes 1 and 9 becomes 6. Positions and sizes are copied
            // without SaneW/SaneH. A device not marked as custom shows the anchors of the next
            // larger device: phone falls back to tablet when the tablet is custom, otherwise to
            // desktop.
            var m = new NodeModel
            {
                Id = n.Id,
                Kind = n.IsContainer ? "container" : "panel",
                Type = n.IsContainer ? "container" : (n.Type ?? "html"),
                AnchorH = n.AnchorH ?? "left",
                AnchorV = n.AnchorV ?? "top",
                ColSpan = SpanClamp(n.ColSpan),
                TabletColSpan = SpanClamp(n.TabletColSpan),
                PhoneColSpan = SpanClamp(n.PhoneColSpan),
                RowSpan = Clamp(n.RowSpan),
                ClampToGrid = n.ClampToGrid,
                X = n.X, Y = n.Y, W = n.W, H = n.H,
                TabletX = n.TabletX, TabletY = n.TabletY, TabletW = n.TabletW, TabletH = n.TabletH,
                PhoneX = n.PhoneX, PhoneY = n.PhoneY, PhoneW = n.PhoneW, PhoneH = n.PhoneH,
                Style = ToViewStyle(n.Style),
                // Tablet-/Handy-Stil ist voll editierbar. Für Panels ohne eigenen Override wird der
                // Desktop-Stil als Startwert geliefert — geteilte Werte (Hintergrund) entfernt der
                // Editor beim Öffnen wieder aus dem Override.
                TabletStyle = ToViewStyleOverride(n.TabletStyle ?? n.Style),
                PhoneStyle = ToViewStyleOverride(n.PhoneStyle ?? n.Style),
                ZIndex = n.ZIndex,
                Rotation = n.Rotation,
                HoverZoom = n.HoverZoom,
                BlurBehind = n.BlurBehind,
                AnchorLeft = n.AnchorLeft,
                AnchorRight = n.AnchorRight,
                AnchorTop = n.AnchorTop,
                AnchorBottom = n.AnchorBottom,
                TabletAnchorCustom = n.TabletAnchorCustom,
                TabletAnchorLeft = n.TabletAnchorCustom ? n.TabletAnchorLeft : n.AnchorLeft,
                TabletAnchorRight = n.TabletAnchorCustom ? n.TabletAnchorRight : n.AnchorRight,
                TabletAnchorTop = n.TabletAnchorCustom ? n.TabletAnchorTop : n.AnchorTop,
                TabletAnchorBottom = n.TabletAnchorCustom ? n.TabletAnchorBottom : n.AnchorBottom,
                PhoneAnchorCustom = n.PhoneAnchorCustom,
                PhoneAnchorLeft = n.PhoneAnchorCustom ? n.PhoneAnchorLeft : (n.TabletAnchorCustom ? n.TabletAnchorLeft : n.AnchorLeft),
                PhoneAnchorRight = n.PhoneAnchorCustom ? n.PhoneAnchorRight : (n.TabletAnchorCustom ? n.TabletAnchorRight : n.AnchorRight),
                PhoneAnchorTop = n.PhoneAnchorCustom ? n.PhoneAnchorTop : (n.TabletAnchorCustom ? n.TabletAnchorTop : n.AnchorTop),
                PhoneAnchorBottom = n.PhoneAnchorCustom ? n.PhoneAnchorBottom : (n.TabletAnchorCustom ? n.TabletAnchorBottom : n.AnchorBottom),
                VisibleDesktop = n.VisibleDesktop,
                VisibleTablet = n.VisibleTablet,
                VisiblePhone = n.VisiblePhone,
                Content = ToViewContent(n.Type, n.Content)
            };

            // Wurzel-Container: Padding-Standard 25px (vertikal + horizontal), falls noch nichts gesetzt ist.
            if (n.Id == "root")
            {
                // m.Style is never null here because ToViewStyle always returns a new model; only
                // missing values are filled, so an explicit 0 padding on the root stays 0.
                if (!m.Style.PaddingVerticalValue.HasValue)
                {
                    m.Style.PaddingVerticalValue = 25;
                    m.Style.PaddingVerticalUnit = "px";
                }
                // Horizontal padding is defaulted on its own, so a root with only vertical padding
                // set still gets 25px horizontally.
                if (!m.Style.PaddingHorizontalValue.HasValue)
                {
                    m.Style.PaddingHorizontalValue = 25;
                    m.Style.PaddingHorizontalUnit = "px";
                }
            }

            // Children keep their order; each child must be non-null, as its members are read
            // directly.
            if (n.Children != null)
                foreach (var c in n.Children)
                    m.Children.Add(ToView(c));

            return m;
        }

        /// <summary>
        /// Missing units become "px", a missing border radius becomes 0 and BgOpacity defaults to
        /// 1.0. UseBgColor is derived from whether a colour is stored, while the colour itself
        /// defaults to white so the picker has a value; saving with UseBgColor still false drops
        /// that default again.
        /// </summary>
        private static StyleModel ToViewStyle(NodeStyle s)
        {
            // A missing style yields all defaults instead of null.
            s ??= new NodeStyle();
            return new StyleModel
            {
                BorderRadiusValue = s.BorderRadius?.Value ?? 0,
                BorderRadiusUnit = "px",
                PaddingValue = s.Padding?.Value,
                PaddingUnit = s.Padding?.Unit ?? "px",
                PaddingVerticalValue = s.PaddingVertical?.Value,
                PaddingVerticalUnit = s.PaddingVertical?.Unit ?? "px",
                PaddingHorizontalValue = s.PaddingHorizontal?.Value,
                PaddingHorizontalUnit = s.PaddingHorizontal?.Unit ?? "px",
                GapValue = s.Gap?.Value,
                GapUnit = s.Gap?.Unit ?? "px",
                MinHeightValue = s.MinHeight?.Value,
                MinHeightUnit = s.MinHeight?.Unit ?? "px",
                MaxHeightValue = s.MaxHeight?.Value,
                MaxHeightUnit = s.MaxHeight?.Unit ?? "px",
                MinWidthValue = s.MinWidth?.Value,
                MinWidthUnit = s.MinWidth?.Unit ?? "px",
                MaxWidthValue = s.MaxWidth?.Value,
                MaxWidthUnit = s.MaxWidth?.Unit ?? "px",
                UseBgColor = !string.IsNullOrWhiteSpace(s.BgColor),
                BgColor = s.BgColor.NullEmptyTrim() ?? "#ffffff",
                BgImageId = s.BgImageId,
                BgImageSize = s.BgImageSize,
                BgImagePosition = s.BgImagePosition,
                BgOpacity = s.BgOpacity ?? 1.0,
                GlassEffect = s.GlassEffect
            };
        }

        /// <summary>Tablet-/Handy-Stil fürs Anzeige-Modell: alle panelspezifischen Werte bleiben
        /// editierbar, der geteilte Hintergrund wird ausgeblendet und verfällt beim Speichern
        /// (LayoutEditorMapper.ToDomainStyleOverride verwirft ihn dort sowieso).</summary>
        private static StyleModel ToViewStyleOverride(NodeStyle s)
        {
            // Uses the full style mapping and only sets HideShared, so the shared background
            // fields are hidden in the editor but still present in the model.
            var m = ToViewStyle(s);
            m.HideShared = true;
            return m;
        }

        /// <summary>
        /// Empty values are replaced with editor defaults: sizes XL/L/M, colours #333333, video
        /// source youtube, map roadmap with click none, picking latest, MaxItems PictureSlots (12),
        /// Columns 4, slider interval 5 and mode strip. Integer id lists are joined back into CSV,
        /// with empty lists giving null. ImageFit defaults to zoom for picture sliders and to
        /// original for every other type.
        /// </summary>
        private static ContentModel ToViewContent(string type, NodeContent c)
        {
            // A missing content object is read as empty, so every default below applies.
            c ??= new NodeContent();
            // Each button's per-language labels are copied into a new dictionary, so edits in the
            // editor do not touch the domain node's dictionary; a missing map becomes an empty
            // one.
            var m = new ContentModel
            {
                Html = c.Html,
                Text = c.Text,
                Title = c.Title,
                Subtitle = c.Subtitle,
                TitleSize = c.TitleSize.NullEmptyTrim() ?? "XL",
                SubtitleSize = c.SubtitleSize.NullEmptyTrim() ?? "L",
                TextSize = c.TextSize.NullEmptyTrim() ?? "M",
                TitleFont = c.TitleFont.NullEmptyTrim(),
                SubtitleFont = c.SubtitleFont.NullEmptyTrim(),
                TextFont = c.TextFont.NullEmptyTrim(),
                UseTitleColor = c.UseTitleColor,
                UseSubtitleColor = c.UseSubtitleColor,
                UseTextColor = c.UseTextColor,
                TitleColor = c.TitleColor.NullEmptyTrim() ?? "#333333",
                SubtitleColor = c.SubtitleColor.NullEmptyTrim() ?? "#333333",
                TextColor = c.TextColor.NullEmptyTrim() ?? "#333333",
                TitleAlign = c.TitleAlign.NullEmptyTrim(),
                SubtitleAlign = c.SubtitleAlign.NullEmptyTrim(),
                TextAlign = c.TextAlign.NullEmptyTrim(),
                ImageId = c.ImageId,
                Alt = c.Alt,
                Href = c.Href,
                Url = c.Url,
                VideoSource = c.VideoSource.NullEmptyTrim() ?? "youtube",
                VideoAutoplay = c.VideoAutoplay,
                VideoLoop = c.VideoLoop,
                Query = c.Query,
                MapType = c.MapType.NullEmptyTrim() ?? "roadmap",
                MapClick = c.MapClick.NullEmptyTrim() ?? "none",
                MapClickUrl = c.MapClickUrl,
                MapZoom = c.MapZoom,
                FileId = c.FileId,
                Label = c.Label,
                TopicId = c.TopicId,
                EmbedStoryId = c.EmbedStoryId,
                CategoryId = c.CategoryId,
                ManufacturerId = c.ManufacturerId,
                PickingType = c.PickingType.NullEmptyTrim() ?? "latest",
                MaxItems = c.MaxItems ?? PictureSlots,
                Columns = c.Columns ?? 4,
                Rows = c.Rows,
                ManualProductIdsCsv = c.ManualProductIds != null && c.ManualProductIds.Count > 0 ? string.Join(",", c.ManualProductIds) : null,
                ManufacturerIdsCsv = c.ManufacturerIds != null && c.ManufacturerIds.Count > 0 ? string.Join(",", c.ManufacturerIds) : null,
                AsSlider = c.AsSlider,
                SliderInterval = c.SliderInterval ?? 5,
                SliderMode = c.SliderMode.NullEmptyTrim() ?? "strip",
                ImageFit = c.ImageFit.NullEmptyTrim() ?? (string.Equals(type, "pictureslider", System.StringComparison.OrdinalIgnoreCase) ? "zoom" : "original"),
                AllowMaximize = c.AllowMaximize,
                ProductId = c.ProductId,
                CartExclusive = c.CartExclusive,
                CartForward = c.CartForward,
                DisplayMode = c.DisplayMode.NullEmptyTrim() ?? "button",
                TileButtonPos = c.TileButtonPos.NullEmptyTrim() ?? "bottom",
                ButtonDir = c.ButtonDir.NullEmptyTrim() ?? "row",
                ButtonJustify = c.ButtonJustify.NullEmptyTrim() ?? "start",
                ButtonAlign = c.ButtonAlign.NullEmptyTrim() ?? "center",
                ButtonGap = c.ButtonGap,
                Buttons = (c.Buttons ?? new List<ButtonItem>()).Select(b => new ButtonModel
                {
                    Label = b.Label,
                    LabelLoc = b.LabelLoc != null ? new Dictionary<string, string>(b.LabelLoc) : new Dictionary<string, string>(),
                    Href = b.Href,
                    Style = b.Style ?? "primary",
                    UseBgColor = b.UseBgColor,
                    BgColor = b.BgColor.NullEmptyTrim() ?? "#347468",
                    UseBorderColor = b.UseBorderColor,
                    BorderColor = b.BorderColor.NullEmptyTrim() ?? "#347468",
                    UseTextColor = b.UseTextColor,
                    TextColor = b.TextColor.NullEmptyTrim() ?? "#ffffff",
                    NewTab = b.NewTab,
                    WidthPx = b.WidthPx,
                    HeightPx = b.HeightPx,
                    FontSize = b.FontSize.NullEmptyTrim(),
                    FontFamily = b.FontFamily.NullEmptyTrim()
                }).ToList()
            };

            if (string.Equals(type, "buttonlist", System.StringComparison.OrdinalIgnoreCase))
            {
                while (m.Buttons.Count < 6)
                    m.Buttons.Add(new ButtonModel());
                m.Buttons = m.Buttons.Take(6).ToList();
            }

            if (string.Equals(type, "pictureslider", System.StringComparison.OrdinalIgnoreCase))
                m.ImageIdsCsv = c.ImageIds != null && c.ImageIds.Count > 0 ? string.Join(",", c.ImageIds) : null;

            // The cart button is the first mapped button, so it is the same object as Buttons[0]
            // when one exists; with no stored buttons a default primary button is created.
            if (string.Equals(type, "addtocart", System.StringComparison.OrdinalIgnoreCase))
                m.CartButton = m.Buttons.FirstOrDefault() ?? new ButtonModel { Label = "In den Warenkorb", Style = "primary" };

            return m;
        }

        // ---------- Helfer ----------------------------------------------------

        private static Dim Dim(decimal? value, string unit) =>
            value == null ? null : new Dim { Value = value, Unit = string.IsNullOrWhiteSpace(unit) ? "px" : unit };

        /// <summary>
        /// Entries are trimmed, non-numbers and values of 0 or less are dropped, and duplicates
        /// keep their first position; e.g. "3, 7,x,-2,7" gives [3, 7]. Blank input or a list
        /// without a valid id gives null rather than an empty list.
        /// </summary>
        private static List<int> ParseIds(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv)) return null;
            var ids = csv.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Select(s => int.TryParse(s, out var n) ? n : 0)
                .Where(n => n > 0)
                .Distinct()
                .ToList();
            return ids.Count == 0 ? null : ids;
        }

        /// <summary>
        /// Row span is limited to 1..3, e.g. 0 becomes 1 and 5 becomes 3.
        /// </summary>
        private static int Clamp(int v) => v < 1 ? 1 : (v > 3 ? 3 : v);
        /// <summary>
        /// Column spans are limited to 1..6 for every device, with the same limits in both mapping
        /// directions.
        /// </summary>
        private static int SpanClamp(int v) => v < 1 ? 1 : (v > 6 ? 6 : v);

        /// <summary>Verwirft entartete Breiten unter 20%.</summary>
        private static double? SaneW(double? w) => (w is > 0 and < 20) ? null : w;

        /// <summary>Setzt entartete Höhen > 6000 auf 600 zurück.</summary>
        private static double? SaneH(double? h) => (h is > 6000) ? 600 : h;


        /// <summary>
        /// Entries need both a language code and a label; codes are trimmed and lowercased, labels
        /// trimmed. When two entries share a code after that, e.g. "DE" and "de ", the later one
        /// wins. Null input or no usable entry gives null.
        /// </summary>
        private static Dictionary<string, string> LocFromLocales(List<ButtonLocalizedModel> locales)
        {
            if (locales == null) return null;
            var dict = new Dictionary<string, string>();
            foreach (var l in locales)
                if (l != null && !string.IsNullOrWhiteSpace(l.LangCode) && !string.IsNullOrWhiteSpace(l.Label))
                    dict[l.LangCode.Trim().ToLowerInvariant()] = l.Label.Trim();
            return dict.Count == 0 ? null : dict;
        }

        /// <summary>
        /// Null, empty or whitespace-only strings become null and anything else is trimmed; as an
        /// extension method it can be called on a null receiver, which is why the calls above need
        /// no null check.
        /// </summary>
        private static string NullEmptyTrim(this string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
