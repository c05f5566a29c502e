/*
 * Describes one element of the story layout tree with all of its settings. NodeModel keeps
 * position, size, anchoring, visibility and column span for desktop, with parallel Tablet and
 * Phone fields for the other viewports. It also holds three StyleModel instances and one
 * ContentModel, nests further nodes through Children, and lists per-language Html, Text, Title and
 * Subtitle in Locales. Buttons inside ContentModel carry their own localized labels. With the
 * initializer defaults, a new node is a visible, left-top anchored, single-column html panel, and
 * every style length uses px units.
 */
using System.ComponentModel.DataAnnotations;
using Smartstore.Core.Localization;
using Smartstore.Engine;
using Smartstore.Web.Modelling;

namespace QUALARA.EasyCreator.Models
{
	/// <summary>
	/// A node counts as a container from Kind alone; Type is a separate string and does not change
	/// what IsContainer returns.
	/// </summary>
	public class NodeModel : ILocalizedModel<NodeLocalizedModel>
    {
		public string Id { get; set; }
		public string Kind { get; set; } = "panel";                 // "container" | "panel"
		public string Type { get; set; } = "html";                  // "container" | "html" | "text" | "headline" | "media" | ...

		/// <summary>
		/// Right and Bottom anchors start false while the Left and Top anchors further down start
		/// true, so a new node is anchored to the top-left on every viewport.
		/// </summary>
		public bool AnchorRight { get; set; }
		public bool AnchorBottom { get; set; }
		/// <summary>
		/// Tablet and phone each have a Custom flag next to their own Left, Top, Right and Bottom
		/// flags, kept apart from the desktop flags.
		/// </summary>
		public bool TabletAnchorCustom { get; set; }
		public bool TabletAnchorRight { get; set; }
		public bool TabletAnchorBottom { get; set; }
		public bool PhoneAnchorCustom { get; set; }
		public bool PhoneAnchorRight { get; set; }
		public bool PhoneAnchorBottom { get; set; }

		public string AnchorH { get; set; } = "left";               // left|center|right
		public string AnchorV { get; set; } = "top";                // top|middle|bottom
		public bool AnchorLeft { get; set; } = true;
		public bool AnchorTop { get; set; } = true;
		public bool TabletAnchorLeft { get; set; } = true;
		public bool TabletAnchorTop { get; set; } = true;
		public bool PhoneAnchorLeft { get; set; } = true;
		public bool PhoneAnchorTop { get; set; } = true;

		/// <summary>
		/// The coordinates and sizes are nullable, so an unset value stays distinct from zero. Each
		/// viewport's X, Y, W and H can be null independently.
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

		/// <summary>
		/// All three viewports show the node by default, so hiding it on phone alone means clearing
		/// only VisiblePhone.
		/// </summary>
		public bool VisibleDesktop { get; set; } = true;
		public bool VisibleTablet { get; set; } = true;
		public bool VisiblePhone { get; set; } = true;

		// Span / Grid
		public int ColSpan { get; set; } = 1;                       // 1..n
		public int TabletColSpan { get; set; } = 1;
		/// <summary>
		/// Tablet and phone have their own column spans, but there is one RowSpan shared by all
		/// viewports.
		/// </summary>
		public int PhoneColSpan { get; set; } = 1;
		public int RowSpan { get; set; } = 1;                       // 1..n
		public bool ClampToGrid { get; set; } = true;               // "Clamp"-Toggle

		public int ZIndex { get; set; }
		public double Rotation { get; set; }
		public bool HoverZoom { get; set; }
		public bool BlurBehind { get; set; }


		/// <summary>
		/// The comparison ignores case, so container in any casing counts. A null Kind returns
		/// false instead of throwing.
		/// </summary>
		public bool IsContainer => string.Equals(Kind, "container", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Each viewport gets its own StyleModel instance from its initializer, so changing
		/// TabletStyle leaves Style and PhoneStyle as they were.
		/// </summary>
		public StyleModel Style { get; set; } = new();
		public StyleModel TabletStyle { get; set; } = new();
		public StyleModel PhoneStyle { get; set; } = new();
		public ContentModel Content { get; set; } = new();

		/// <summary>
		/// Children and Locales start as empty lists, so a new node can take children and
		/// translations without a null check.
		/// </summary>
		public List<NodeModel> Children { get; set; } = new();
		public List<NodeLocalizedModel> Locales { get; set; } = new();
    }

	/// <summary>
	/// Per-language copy of ContentModel's Html, Text, Title and Subtitle, identified by
	/// LanguageId.
	/// </summary>
	public class NodeLocalizedModel : ILocalizedLocaleModel
	{
		public int LanguageId { get; set; }
		public string Html { get; set; }

		public string Text { get; set; }

		public string Title { get; set; }
		public string Subtitle { get; set; }

	}

	/// <summary>
	/// Each length is a nullable decimal paired with a unit string that defaults to px. A null
	/// value leaves the length unset whatever its unit says.
	/// </summary>
	public class StyleModel
	{
		public string BorderRadiusUnit { get; set; } = "px";
		public bool HideShared { get; set; }
		public decimal? BorderRadiusValue { get; set; }

		public string PaddingUnit { get; set; } = "px";
		public decimal? PaddingValue { get; set; }
		public string PaddingVerticalUnit { get; set; } = "px";
		public decimal? PaddingVerticalValue { get; set; }
		public string PaddingHorizontalUnit { get; set; } = "px";
		public decimal? PaddingHorizontalValue { get; set; }

		public string GapUnit { get; set; } = "px";
		public decimal? GapValue { get; set; }
		public string MinHeightUnit { get; set; } = "px";
		public decimal? MinHeightValue { get; set; }
		public string MaxHeightUnit { get; set; } = "px";
		public decimal? MaxHeightValue { get; set; }

		public string MinWidthUnit { get; set; } = "px";
		public decimal? MinWidthValue { get; set; }
		public string MaxWidthUnit { get; set; } = "px";
		public decimal? MaxWidthValue { get; set; }

		/// <summary>
		/// BgColor holds white from the start, and UseBgColor, false by default, is the separate
		/// switch paired with it.
		/// </summary>
		public bool UseBgColor { get; set; }
		public string BgColor { get; set; } = "#ffffff";

		/// <summary>
		/// UIHint selects the Media editor, and the metadata entries pass it transientUpload and a
		/// type filter of image,video; only the file id is stored here.
		/// </summary>
		[UIHint("Media"), AdditionalMetadata("transientUpload", true), AdditionalMetadata("typeFilter", "image,video")]
		public int? BgImageId { get; set; }
		public string BgImageSize { get; set; }
		public string BgImagePosition { get; set; }
		/// <summary>
		/// Nullable, so a missing opacity stays distinct from 0.
		/// </summary>
		public double? BgOpacity { get; set; }
		public bool GlassEffect { get; set; }

	}

	/// <summary>
	/// Holds the settings of every content kind in one flat class: text, image, video, map, file,
	/// topic, embedded story, product and manufacturer lists, buttons and cart. A node keeps the
	/// whole set, whatever its Type.
	/// </summary>
	public class ContentModel
	{
		public string Html { get; set; }

		public string Text { get; set; }

		public string Title { get; set; }
		public string Subtitle { get; set; }
		public string TitleSize { get; set; } = "XL";
		public string SubtitleSize { get; set; } = "L";
		public string TextSize { get; set; } = "M";
		public string TitleColor { get; set; } = "#333333";
		public string SubtitleColor { get; set; } = "#333333";
		public string TextColor { get; set; } = "#333333";
		public string TitleFont { get; set; }
		public string SubtitleFont { get; set; }
		public string TextFont { get; set; }
		/// <summary>
		/// Each Use flag starts false, while the colour it is paired with already holds #333333.
		/// </summary>
		public bool UseTitleColor { get; set; }
		public bool UseSubtitleColor { get; set; }
		public bool UseTextColor { get; set; }
		public string TitleAlign { get; set; }          // "" | "left" | "center" | "right"
		public string SubtitleAlign { get; set; }
		public string TextAlign { get; set; }

		[UIHint("Media"), AdditionalMetadata("transientUpload", true)]
		[AdditionalMetadata("typeFilter", "image")]
		public int? ImageId { get; set; }
		public string Alt { get; set; }

		public string Href { get; set; }
		public string Url { get; set; }

		public string VideoSource { get; set; } = "youtube";   // "youtube" | "storage"
		public bool VideoAutoplay { get; set; }
		public bool VideoLoop { get; set; }
		public string Query { get; set; }
		public string MapType { get; set; } = "roadmap";       // "roadmap" | "satellite" | "hybrid" | "terrain"
		public string MapClick { get; set; } = "none";         // "none" | "overlay" | "url"
		public string MapClickUrl { get; set; }
		public int? MapZoom { get; set; }
		[UIHint("Media"), AdditionalMetadata("transientUpload", true)]
		[AdditionalMetadata("typeFilter", "*")]
		public int? FileId { get; set; }
		public string Label { get; set; }

		public int? TopicId { get; set; }
		public int? EmbedStoryId { get; set; }
		public int? CategoryId { get; set; }
		public int? ManufacturerId { get; set; }
		public int? Rows { get; set; }
		public bool AsSlider { get; set; }
		public string PickingType { get; set; } = "latest";    // "latest" | "random"
		/// <summary>
		/// Id lists are kept as comma-separated strings, here and in ManufacturerIdsCsv and
		/// ImageIdsCsv, not as lists of ints.
		/// </summary>
		public string ManualProductIdsCsv { get; set; }
		/// <summary>
		/// MaxItems and Columns are nullable but start at 12 and 4, so they are null only when a
		/// caller clears them.
		/// </summary>
		public int? MaxItems { get; set; } = 12;
		public string ManufacturerIdsCsv { get; set; }
		public int? Columns { get; set; } = 4;
		public string DisplayMode { get; set; } = "button";        // "button" | "hover" | "overlay"
		public string TileButtonPos { get; set; } = "bottom";      // "top" | "bottom"
		public int? SliderInterval { get; set; } = 5;
		public string SliderMode { get; set; } = "strip";      // "strip" | "reel"
		public List<ButtonModel> Buttons { get; set; } = new();
		public string ButtonDir { get; set; } = "row";          // row | row-reverse | column | column-reverse
		public string ButtonJustify { get; set; } = "start";    // start | center | end | flex-end | space-between | space-around
		public string ButtonAlign { get; set; } = "center";     // start | center | end | flex-end | baseline | stretch
		public int? ButtonGap { get; set; }                    // px
		public string ImageFit { get; set; } = "zoom"; // zoom | crop

		public string ImageIdsCsv { get; set; }

		public bool AllowMaximize { get; set; }

		public int? ProductId { get; set; }
		public bool CartExclusive { get; set; }
		/// <summary>
		/// Every ContentModel builds its own cart button with the label In den Warenkorb and the
		/// primary style, and CartForward starts true.
		/// </summary>
		public ButtonModel CartButton { get; set; } = new() { Label = "In den Warenkorb", Style = "primary" };
		public bool CartForward { get; set; } = true;

	}

	/// <summary>
	/// A button holds its label in three places: Label, the LabelLoc map from a string key to text,
	/// and Locales entries carrying LanguageId and LangCode.
	/// </summary>
	public class ButtonModel : ILocalizedModel<ButtonLocalizedModel>
    {
		public string Label { get; set; }

		public Dictionary<string, string> LabelLoc { get; set; } = new();

		public string Href { get; set; }

		public List<ButtonLocalizedModel> Locales { get; set; } = new();
		public string Style { get; set; } = "primary"; // primary | secondary | plain

		/// <summary>
		/// As in StyleModel, each colour comes with a default value and a Use flag that starts
		/// false.
		/// </summary>
		public bool UseBgColor { get; set; }
		public string BgColor { get; set; } = "#347468";    // Button-Hintergrund
		public bool UseBorderColor { get; set; }
		public string BorderColor { get; set; } = "#347468";    // Rand-/Outline-Farbe
		public bool UseTextColor { get; set; }
		public string TextColor { get; set; } = "#ffffff";    // Schriftfarbe

		// Optional: Link neues Fenster
		public bool NewTab { get; set; }

		/// <summary>
		/// Nullable, so an unset size is distinct from 0.
		/// </summary>
		public int? WidthPx { get; set; }                   // px
		public int? HeightPx { get; set; }
		public string FontSize { get; set; }
		public string FontFamily { get; set; }

	}

	/// <summary>
	/// Carries LangCode next to LanguageId, so an entry can be identified by either.
	/// </summary>
	public class ButtonLocalizedModel : ILocalizedLocaleModel
	{
		public int LanguageId { get; set; }
		public string LangCode { get; set; }
		public string Label { get; set; }
	}

	/// <summary>
	/// Minimal pair of an id and a URL.
	/// </summary>
	public class PicThumbVm
	{
		public int Id { get; set; }
		public string Url { get; set; }
	}
}
