namespace QUALARA.EasyCreator.Services.MediaManager
{
	/// <summary>
	/// Options for the media browser: the upload path, thumbnail size, languages count,
	/// whether to render the search box, whether multiple selection is enabled, and the
	/// panel picker state.
	/// </summary>
	public class MediaManagerOptions
	{
		public string Path { get; set; } = "file";
		public int DefaultThumbSize { get; set; } = 256;
		/// <summary>
		/// Defaults describe a standalone browser with search and multi-select enabled.
		/// </summary>
		public int LanguagesCount { get; set; } = 1;
		public bool EnableSearch { get; set; } = true;
		public bool MultiSelect { get; set; } = true;
		public bool Popup { get; set; } = false;

		// Panel picker state
		public bool PickMode { get; set; } = false;
		// e.g. "image" for pictureslider; null/empty = any type
		public string TypeFilter { get; set; } = null;
		// 0 = unlimited
		public long MaxFileSize { get; set; } = 0;
	}
}
