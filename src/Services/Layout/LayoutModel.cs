/*
 * Defines the serializable layout tree of a story and the operations on it. A document holds a
 * root container or, when Pages is filled, a list of slider pages. Each of these is a tree of
 * LayoutNode containers and panels with position, size, anchoring, visibility and style per
 * viewport, plus typed content per panel kind. NodeTree works on these trees by id: it gives the
 * nodes below a root or page fresh eight-character ids while roots and pages are named "root",
 * repairs missing or duplicate ids, finds a node or its parent by exact id match, and clears
 * content. Deep copies go through LayoutJsonIo's JSON round trip and then get fresh ids
 * throughout, so a copy shares no id with its source.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace QUALARA.EasyCreator.Services.Layout
{
    // Geruest der geteilten Story-Struktur. Ein Panel liegt frei im 2D-Raum (X/Y/W/H, Origin oben-links).
    // Container sind Panels, die Kinder aufnehmen.
    public class LayoutDocument
    {
        public int Version { get; set; } = 1;
        /// <summary>
        /// Every new document starts with a container whose id is "root"; Parse forces the root's
        /// Kind to container and EnsureUniqueIds forces this id back if it differs.
        /// </summary>
        public LayoutNode Root { get; set; } = LayoutNode.NewContainer("root");
        public bool ShowGrid { get; set; } = true;
        public int GridSize { get; set; } = 10;            // Rasterweite (Zellen)
        /// <summary>
        /// Desktop defaults to the enum's zero value, while tablet and phone default to Stacked.
        /// Nodes carry their own nullable per-viewport arrange values next to these document-wide
        /// ones.
        /// </summary>
        public AutoArrangeMode ArrangeDesktop { get; set; }
        public AutoArrangeMode ArrangeTablet { get; set; } = AutoArrangeMode.Stacked;
        public AutoArrangeMode ArrangePhone { get; set; } = AutoArrangeMode.Stacked;

        // Slider: Pages belegt = Slider statt 2D-Stage; jede Page ist ein Container mit eigenen Ebenen.
        public List<LayoutNode> Pages { get; set; }
        public string SliderDirection { get; set; } = "horizontal";   // horizontal | vertical
        public int SliderInterval { get; set; } = 0;                  // Sek., 0 = aus
        /// <summary>
        /// A null and an empty Pages list both mean a plain 2D stage. JsonIgnore keeps this
        /// computed flag out of the stored JSON.
        /// </summary>
        [JsonIgnore] public bool IsSlider => Pages != null && Pages.Count > 0;

        // Abstand zwischen den Ebenen im Container.
        public double ContainerGap { get; set; } = 16;    // px

        // Story-Container: Liste der Kind-Story-Ids; null = normales Layout.
        public List<int> ContainerStoryIds { get; set; }
        /// <summary>
        /// An empty list already makes this true, which is how NewStoryContainer marks a container
        /// story before any child story is added.
        /// </summary>
        [JsonIgnore] public bool IsStoryContainer => ContainerStoryIds != null;

        /// <summary>
        /// Both factories build a fresh root container; NewStoryContainer differs only by starting
        /// with an empty ContainerStoryIds list.
        /// </summary>
        public static LayoutDocument NewEmpty() => new LayoutDocument { Version = 1, Root = LayoutNode.NewContainer("root") };
        public static LayoutDocument NewStoryContainer() => new LayoutDocument { Version = 1, Root = LayoutNode.NewContainer("root"), ContainerStoryIds = new List<int>() };
    }

    /// <summary>
    /// One layer of the tree. Kind decides whether it acts as a container, and Type selects the
    /// content kind that PanelLocSlots matches case-insensitively. Position, size, anchors,
    /// visibility, style and arrangement exist once for desktop and again with Tablet or Phone
    /// prefixes.
    /// </summary>
    public class LayoutNode
    {
        /// <summary>
        /// Used as the lookup key by NodeTree and as part of the CSS class ec-n-&lt;id&gt;. The top
        /// container and slider pages carry "root", and other nodes get eight hex characters from
        /// NodeTree.NewId.
        /// </summary>
        public string Id { get; set; }
        public string Kind { get; set; } = "panel";     // container | panel
        /// <summary>
        /// Containers made by NewContainer get "container" here, so Type and Kind agree for them.
        /// </summary>
        public string Type { get; set; } = "html";

        public string AnchorH { get; set; } = "left";    // left | center | right
        public string AnchorV { get; set; } = "top";     // top  | middle | bottom
        public int ColSpan { get; set; } = 1;            // Desktop-Spalten
        public int TabletColSpan { get; set; } = 1;
        public int PhoneColSpan { get; set; } = 1;
        public int RowSpan { get; set; } = 1;

        public NodeStyle Style { get; set; } = new NodeStyle();
        public NodeContent Content { get; set; } = new NodeContent();
        public List<LayoutNode> Children { get; set; } = new List<LayoutNode>();

        // Verankerung an den Raendern je Viewport
        public bool AnchorLeft { get; set; } = true;
        public bool AnchorTop { get; set; } = true;
        public bool AnchorRight { get; set; } = false;
        public bool AnchorBottom { get; set; } = false;
        public bool TabletAnchorCustom { get; set; } = false;
        public bool TabletAnchorLeft { get; set; } = true;
        public bool TabletAnchorTop { get; set; } = true;
        public bool TabletAnchorRight { get; set; } = false;
        public bool TabletAnchorBottom { get; set; } = false;
        public bool PhoneAnchorCustom { get; set; } = false;
        public bool PhoneAnchorLeft { get; set; } = true;
        public bool PhoneAnchorTop { get; set; } = true;
        public bool PhoneAnchorRight { get; set; } = false;
        public bool PhoneAnchorBottom { get; set; } = false;

        /// <summary>
        /// Nullable, so an unset coordinate or size can be told apart from 0; the Tablet and Phone
        /// groups repeat the same four values for their viewports.
        /// </summary>
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? W { get; set; }
        public double? H { get; set; }
        public double? TabletX { get; set; }
        public double? TabletY { get; set; }
        public double? TabletW { get; set; }
        public double? TabletH { get; set; }
        public double? PhoneX { get; set; }
        public double? PhoneY { get; set; }
        public double? PhoneW { get; set; }
        public double? PhoneH { get; set; }
        public int ZIndex { get; set; }

        /// <summary>
        /// Visibility is kept per viewport, while Published below is one flag for all viewports.
        /// </summary>
        public bool VisibleDesktop { get; set; } = true;
        public bool VisibleTablet { get; set; } = true;
        public bool VisiblePhone { get; set; } = true;
        public bool ClampToGrid { get; set; } = true;     // Ebene wird im Rahmen (Breite und Hoehe) gehalten
        public bool Published { get; set; } = true;
        public double Rotation { get; set; }              // Grad
        public bool HoverZoom { get; set; }
        public bool BlurBehind { get; set; }

        // Style je Viewport
        public NodeStyle TabletStyle { get; set; }
        /// <summary>
        /// TabletStyle and PhoneStyle have no initializer and stay null until set, unlike Style,
        /// which starts as an empty NodeStyle.
        /// </summary>
        public NodeStyle PhoneStyle { get; set; }

        // Auto-Anordnung der Kinder im Container je Viewport
        public AutoArrangeMode? ArrangeDesktop { get; set; }
        /// <summary>
        /// Nullable, unlike the document-level settings, so a container without its own value can
        /// be told apart from one set to the enum's default value.
        /// </summary>
        public AutoArrangeMode? ArrangeTablet { get; set; }
        public AutoArrangeMode? ArrangePhone { get; set; }

        /// <summary>
        /// Kind is compared ignoring case, so "Container" in JSON also counts. Parse sets the
        /// root's Kind, so the root always passes this test.
        /// </summary>
        [JsonIgnore] public bool IsContainer => string.Equals(Kind, "container", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The container factory sets Kind and Type to "container"; the panel factory takes the
        /// Type from the caller and keeps Kind "panel".
        /// </summary>
        public static LayoutNode NewContainer(string id) => new LayoutNode { Id = id, Kind = "container", Type = "container" };
        public static LayoutNode NewPanel(string id, string type) => new LayoutNode { Id = id, Kind = "panel", Type = type };
    }

    /// <summary>
    /// Visual settings of one node that NodeStyleCss.StyleInner turns into CSS declarations. A Dim
    /// that is null or has no Value produces no declaration at all.
    /// </summary>
    public class NodeStyle
    {
        public Dim BorderRadius { get; set; }
        public Dim Padding { get; set; }
        public Dim PaddingVertical { get; set; }
        public Dim PaddingHorizontal { get; set; }
        public Dim Gap { get; set; }
        public Dim MinHeight { get; set; }
        public Dim MaxHeight { get; set; }
        public Dim MinWidth { get; set; }
        public Dim MaxWidth { get; set; }
        public string BgColor { get; set; }
        // Hintergrundbild: MediaFile-Id
        public int? BgImageId { get; set; }
        public string BgImageSize { get; set; }             // cover | contain | 100% | auto | 50%
        public string BgImagePosition { get; set; }         // center | 0% 0% | 100% 100% ...
        public double? BgOpacity { get; set; }              // Deckkraft des Hintergrunds (1 = voll)
        /// <summary>
        /// When set, StyleInner adds backdrop blur, a light border and layered shadows, plus a
        /// translucent white background if BgColor is empty.
        /// </summary>
        public bool GlassEffect { get; set; }
    }

    /// <summary>
    /// A length in which a null Value means unset. NodeStyleCss accepts the Unit only if it is px,
    /// %, em, rem, vw or vh, ignoring case, and writes px otherwise; Value 1.5 with Unit "rem"
    /// becomes 1.5rem.
    /// </summary>
    public class Dim
    {
        public decimal? Value { get; set; }
        public string Unit { get; set; } = "px";
    }

    /// <summary>
    /// Flat set of content fields for every panel type, grouped by type. StripContent replaces the
    /// whole object with a new empty one instead of clearing single fields.
    /// </summary>
    public class NodeContent
    {
        // HTML/Blog
        public string Html { get; set; }
        // TEXT
        public string Text { get; set; }

        // TEXTBLOCK
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string TitleSize { get; set; }
        public string SubtitleSize { get; set; }
        public string TextSize { get; set; }
        public string TitleFont { get; set; }
        public string SubtitleFont { get; set; }
        public string TextFont { get; set; }
        public bool UseTitleColor { get; set; }
        public bool UseSubtitleColor { get; set; }
        public bool UseTextColor { get; set; }
        public string TitleColor { get; set; }
        public string SubtitleColor { get; set; }
        public string TextColor { get; set; }
        public string TitleAlign { get; set; }             // left|center|right
        public string SubtitleAlign { get; set; }
        public string TextAlign { get; set; }

        // BILD
        public int? ImageId { get; set; }                  // MediaFile-Id
        /// <summary>
        /// For logo and image panels, PanelLocSlots gives this text the translation key &lt;node
        /// id&gt;#alt.
        /// </summary>
        public string Alt { get; set; }
        public string Href { get; set; }

        // VIDEO
        public string Url { get; set; }
        public string VideoSource { get; set; }
        public bool VideoAutoplay { get; set; }
        public bool VideoLoop { get; set; }

        // SUCHE
        public string Query { get; set; }

        // GOOGLE MAP
        public string MapType { get; set; }                // roadmap | satellite | terrain | hybrid
        public string MapClick { get; set; }               // none | link | new
        public string MapClickUrl { get; set; }
        public int? MapZoom { get; set; }

        // DOWNLOAD
        public int? FileId { get; set; }
        public string Label { get; set; }

        // BUTTON (Link)
        public int? TopicId { get; set; }

        // STORY-EMBED
        public int? EmbedStoryId { get; set; }

        // Buttons
        public List<ButtonItem> Buttons { get; set; }

        // PRODUKT
        public int? ProductId { get; set; }

        public bool CartExclusive { get; set; }
        public bool CartForward { get; set; }
        public string DisplayMode { get; set; }

        // TILE (Produktkachel)
        public string TileButtonPos { get; set; }    // top | center | text | bottom

        // Button-Anordnung
        public string ButtonDir { get; set; }        // row | column
        public string ButtonJustify { get; set; }    // center | spread | start | end
        public string ButtonAlign { get; set; }      // center | stretch | start | end
        public int? ButtonGap { get; set; }

        // KATEGORIE/HERSTELLER
        public int? CategoryId { get; set; }
        public int? ManufacturerId { get; set; }
        public List<int> ManufacturerIds { get; set; }
        public int? ParentCategoryId { get; set; }

        // LIST / SLIDER
        public string PickingType { get; set; }
        public List<int> ManualProductIds { get; set; }
        public int? MaxItems { get; set; }
        public int? Columns { get; set; }
        public int? Rows { get; set; }
        public string SortOrder { get; set; }

        // SLIDER
        public bool AsSlider { get; set; }
        public int? SliderInterval { get; set; }
        public List<int> ImageIds { get; set; }
        public string SliderMode { get; set; }

        // BILD: cover | contain
        public string ImageFit { get; set; }
        public bool AllowMaximize { get; set; }

        // Flache Kopie: Werte 1:1 kopieren
        public NodeContent ShallowClone() => (NodeContent)MemberwiseClone();
    }

    /// <summary>
    /// One button of a button list. LabelLoc carries translated labels next to the plain Label, and
    /// Style starts as "primary".
    /// </summary>
    public class ButtonItem
    {
        public string Label { get; set; }
        // Uebersetzte Labels
        public Dictionary<string, string> LabelLoc { get; set; }
        public string Href { get; set; }
        public string Style { get; set; } = "primary";
        public bool UseBgColor { get; set; }
        public string BgColor { get; set; }
        public bool UseBorderColor { get; set; }
        public string BorderColor { get; set; }
        public bool UseTextColor { get; set; }
        public string TextColor { get; set; }
        public int? WidthPx { get; set; }
        public int? HeightPx { get; set; }
        public string FontSize { get; set; }
        public string FontFamily { get; set; }
           public bool NewTab { get; set; }
    }
    /// <summary>
    /// Tree helpers that work on LayoutDocument and LayoutNode by id. They walk depth-first through
    /// Children and skip null nodes or lists where the code checks for them.
    /// </summary>
    public static class NodeTree
    {
        /// <summary>
        /// Takes the first 8 of the 32 hex digits that format "N" gives for a new GUID. The result
        /// is not checked against the document; EnsureUniqueIds replaces repeated ids.
        /// </summary>
        public static string NewId() => System.Guid.NewGuid().ToString("N").Substring(0, 8);

        // Neue Ids fuer alle Ebenen; Wurzel und Pages heissen "root".
        public static void ReassignIds(LayoutDocument doc)
        {
            if (doc == null)
            {
                return;
            }
            if (doc.Root != null)
            {
                // The top container always gets the fixed id "root" rather than a fresh one,
                // matching what EnsureUniqueIds enforces.
                doc.Root.Id = "root";
                foreach (var ch in doc.Root.Children)
                {
                    ReassignRecursive(ch);
                }
            }
            if (doc.Pages != null)
            {
                foreach (var p in doc.Pages)
                {
                    if (p == null)
                    {
                        continue;
                    }
                    // Every page is named "root" as well, so pages share that id with the main
                    // root and with each other; only their descendants get fresh ids.
                    p.Id = "root";
                    if (p.Children != null)
                    {
                        foreach (var ch in p.Children)
                        {
                            ReassignRecursive(ch);
                        }
                    }
                }
            }
        }

        // Tiefe Kopie eines Knotens mit frischen Ids.
        public static LayoutNode CloneWithNewIds(LayoutNode node)
        {
            // The JSON round trip creates new Children, Style and Content objects, so editing the
            // copy leaves the source tree unchanged.
            var copy = LayoutJsonIo.CloneNode(node);
            // The copy itself gets a fresh id as well as every descendant, so it can sit in the
            // same tree as the original.
            AssignFreshIds(copy);
            return copy;
        }

        /// <summary>
        /// Renames the given node first and then each child subtree in list order.
        /// </summary>
        public static void AssignFreshIds(LayoutNode node)
        {
            if (node == null)
            {
                return;
            }
            node.Id = NewId();
            if (node.Children != null)
            {
                foreach (var ch in node.Children)
                {
                    AssignFreshIds(ch);
                }
            }
        }

        // Entfernt alle Inhalte aus dem Dokument.
        public static void StripContent(LayoutDocument doc)
        {
            if (doc == null)
            {
                return;
            }
            if (doc.Root != null)
            {
                // Root and every page are cleared the same way; null pages are passed on and
                // ignored by the node overload.
                StripContent(doc.Root);
            }
            if (doc.Pages != null)
            {
                foreach (var p in doc.Pages)
                {
                    StripContent(p);
                }
            }
        }

        /// <summary>
        /// Same walk as AssignFreshIds; ReassignIds calls it only for the children of a root or
        /// page, so those top nodes keep "root".
        /// </summary>
        private static void ReassignRecursive(LayoutNode node)
        {
            if (node == null)
            {
                return;
            }
            node.Id = NewId();
            if (node.Children != null)
            {
                foreach (var ch in node.Children)
                {
                    ReassignRecursive(ch);
                }
            }
        }

        // Fehlende oder doppelte Ids ersetzen; true, wenn etwas geaendert wurde.
        public static bool EnsureUniqueIds(LayoutDocument doc)
        {
            // Without a root the method reports no change and leaves Pages untouched as well.
            if (doc?.Root == null)
            {
                return false;
            }
            // Ordinal comparison, so ids that differ only in letter case count as different.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            bool changed = false;
            // Checks only the children of each visited node, never the node passed in, so the root
            // and each page keep their own ids. In depth-first order the first holder of an id
            // keeps it and later ones are renamed; two siblings both "a1b2c3d4" leave the first as
            // is and give the second a NewId.
            void Walk(LayoutNode node)
            {
                if (node?.Children == null)
                {
                    return;
                }
                foreach (var c in node.Children)
                {
                    if (string.IsNullOrWhiteSpace(c.Id) || !seen.Add(c.Id))
                    {
                        c.Id = NewId();
                        // The new id is recorded as well, so no later node can keep the same
                        // value.
                        seen.Add(c.Id);
                        changed = true;
                    }
                    Walk(c);
                }
            }
            if (doc.Root.Id != "root")
            {
                doc.Root.Id = "root";
                changed = true;
            }
            // Reserving "root" makes any descendant that also carries "root" get a new id.
            seen.Add("root");
            Walk(doc.Root);
            if (doc.Pages != null)
            {
                // A slider's pages share one id space of their own, since its root may still
                // mirror the first page.
                seen = new HashSet<string>(StringComparer.Ordinal) { "root" };
                // After the reset, a descendant of a page may share an id with a node under the
                // main root, but descendants of different pages cannot share ids. The pages
                // themselves are not renamed here.
                foreach (var p in doc.Pages)
                {
                    Walk(p);
                }
            }
            return changed;
        }

        // Rekursive Suche per Id.
        public static LayoutNode Find(LayoutNode root, string id)
        {
            // Tests the node itself before its children, then each child subtree in list order;
            // the first match wins, so among duplicate ids the earlier node in that order is
            // returned.
            if (root == null || string.IsNullOrEmpty(id))
            {
                return null;
            }
            if (string.Equals(root.Id, id, StringComparison.Ordinal))
            {
                return root;
            }
            if (root.Children != null)
            {
                foreach (var c in root.Children)
                {
                    var found = Find(c, id);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        // Rekursive Suche nach dem Eltern-Knoten einer Id.
        public static LayoutNode FindParent(LayoutNode root, string id)
        {
            // Returns the node whose Children list directly contains the id. An id held only by
            // the starting node itself yields null, since that node is never compared.
            if (root?.Children == null)
            {
                return null;
            }
            foreach (var c in root.Children)
            {
                if (string.Equals(c.Id, id, StringComparison.Ordinal))
                {
                    return root;
                }
                var deep = FindParent(c, id);
                if (deep != null)
                {
                    return deep;
                }
            }
            return null;
        }

        public static void StripContent(LayoutNode node)
        {
            if (node == null)
            {
                return;
            }
            // A new empty object replaces Content, so other references to the old content keep
            // their values. Style, geometry and Children stay as they are.
            node.Content = new NodeContent();
            if (node.Children != null)
            {
                foreach (var c in node.Children)
                {
                    StripContent(c);
                }
            }
        }
    }
}
