// Stand-in for the host platform (Smartstore): media entities (MediaFile, MediaFolder, MediaTag; files and tags are many-to-many).
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Smartstore.Core.Localization;
using Smartstore.Domain;

namespace Smartstore.Core.Content.Media
{
    /// <summary>A media file row. The blob lives on disk (see MediaStorage), keyed by the file id.</summary>
    public class MediaFile : BaseEntity, ILocalizedEntity
    {
        [Required, StringLength(300)]
        public string Name { get; set; }

        [StringLength(50)]
        public string Extension { get; set; }

        [StringLength(100)]
        public string MimeType { get; set; }

        [StringLength(20)]
        public string MediaType { get; set; }

        /// <summary>Size in bytes.</summary>
        public long Size { get; set; }

        public int? Width { get; set; }
        public int? Height { get; set; }

        public int? FolderId { get; set; }

        [LocalizedProperty]
        public string Title { get; set; }

        [LocalizedProperty]
        public string Alt { get; set; }

        public string AdminComment { get; set; }

        public bool Deleted { get; set; }
        public bool Hidden { get; set; }
        public bool IsTransient { get; set; }

        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }

        public ICollection<MediaTag> Tags { get; set; } = new List<MediaTag>();
    }

    /// <summary>A media folder. Folders without parent are the albums (e.g. "file", "catalog", "content").</summary>
    public class MediaFolder : BaseEntity
    {
        [Required, StringLength(255)]
        public string Name { get; set; }

        public int? ParentId { get; set; }

        [StringLength(100)]
        public string Color { get; set; }

        [StringLength(100)]
        public string OverlayIcon { get; set; }

        [StringLength(100)]
        public string OverlayColor { get; set; }

        public bool CanDetectTracks { get; set; }
    }

    public class MediaTag : BaseEntity
    {
        [Required, StringLength(100)]
        public string Name { get; set; }

        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public ICollection<MediaFile> MediaFiles { get; set; } = new List<MediaFile>();
    }
}
