// Stand-in for the host platform (Smartstore): the model a file uploader hands to the "file_uploader" widget zone.
namespace Smartstore.Web.TagHelpers.Shared
{
    public class FileUploaderModel
    {
        /// <summary>Name of the form field (e.g. the media file id input) the uploader belongs to.</summary>
        public string Name { get; set; }
        /// <summary>DOM id of that form field.</summary>
        public string HtmlId { get; set; }
        /// <summary>Media folder path uploads go to.</summary>
        public string Path { get; set; }
        public string UploadUrl { get; set; }
        public string UploadText { get; set; }
        /// <summary>Accepted media types, e.g. "image" or "image,video" or "*".</summary>
        public string TypeFilter { get; set; }
        public int? CurrentFileId { get; set; }
        public bool MultiFile { get; set; }
        public bool DisplayBrowseMediaButton { get; set; } = true;
        public bool DisplayRemoveButton { get; set; }
        public bool IsTransientUpload { get; set; }
        public string EntityType { get; set; }
        public int EntityId { get; set; }
    }
}
