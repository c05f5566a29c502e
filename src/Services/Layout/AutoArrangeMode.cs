namespace QUALARA.EasyCreator.Services.Layout
{
	/// <summary>
	/// Named layouts the drop stage can apply when an element is placed inside
	/// a panel.
	/// </summary>
	public enum AutoArrangeMode
	{
		/// <summary>
		/// Numeric values may be persisted; keep them stable when adding modes.
		/// </summary>
		Free          = 0,
		Stacked       = 1,
		TwoColumns    = 2,
		ThreeColumns  = 3,
		Quarter       = 4,
		AutoFit       = 5,
		ReadableColumn= 6,
		Sidebar       = 7,
		Masonry       = 8,
		/// <summary>
		/// Added after SidebarRight's neighbours, so numbering no longer follows layout order.
		/// </summary>
		FourColumns   = 9,
		SidebarRight  = 10,
	}
}
