/*
 * Holds the layout editor's state for one story: story-wide display flags, an arrange mode per
 * viewport, the story's tags and the tags offered, grid and slider settings, page publish states,
 * and the node tree under Root. A freshly created model already has a root container to add panels
 * to, so the tree does not begin empty.
 */
using QUALARA.EasyCreator.Services.Layout;
using Smartstore.Web.Modelling;

namespace QUALARA.EasyCreator.Models
{
	public class LayoutEditorModel : ModelBase
    {
		public int StoryId { get; set; }
		public string Title { get; set; }
        public bool ParallaxScrolling { get; set; }
        public bool ParallaxPlus { get; set; }
        public bool FullWidth { get; set; }
        public bool WriterMode { get; set; }
        public QUALARA.EasyCreator.Services.Layout.AutoArrangeMode ArrangeDesktop { get; set; }
		/// <summary>
		/// Tablet and phone start as Stacked, while desktop keeps the enum's default value.
		/// </summary>
		public QUALARA.EasyCreator.Services.Layout.AutoArrangeMode ArrangeTablet { get; set; } = QUALARA.EasyCreator.Services.Layout.AutoArrangeMode.Stacked;
		public QUALARA.EasyCreator.Services.Layout.AutoArrangeMode ArrangePhone { get; set; } = QUALARA.EasyCreator.Services.Layout.AutoArrangeMode.Stacked;

		public string[] Tags { get; set; }

		// Templates
		public string NewTemplateName { get; set; }
		public List<string> AvailableTags { get; set; } = new();
		/// <summary>
		/// The grid is shown by default with a size of 10.
		/// </summary>
		public bool ShowGrid { get; set; } = true;
		public int GridSize { get; set; } = 10;

		public string OpenNodeId { get; set; }

		public int Viewport { get; set; }

		// Slider
		public bool IsSlider { get; set; }
		public int PageIndex { get; set; }
		public int PageCount { get; set; }
		public int SliderInterval { get; set; } = 5;
		/// <summary>
		/// Only the two values in the trailing comment are listed; the property itself accepts any
		/// string.
		/// </summary>
		public string SliderDirection { get; set; } = "horizontal"; // "horizontal" | "vertical"

		public bool PagePublished { get; set; } = true;

		/// <summary>
		/// Veröffentlichungszustände je geladener Seite.
		/// </summary>
		public List<bool> PagePublishedStates { get; set; } = new();
		/// <summary>
		/// The initializer builds a container node with id root, setting Kind and Type to
		/// container. This overrides the panel and html defaults that NodeModel gives to new nodes.
		/// </summary>
		public NodeModel Root { get; set; } = new() { Id = "root", Kind = "container", Type = "container" };
    }
}
