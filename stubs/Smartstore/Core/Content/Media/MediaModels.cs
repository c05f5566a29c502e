// Stand-in for the host platform (Smartstore): media enums, search query and operation result types.
using Newtonsoft.Json;
using Smartstore.Collections;

namespace Smartstore.Core.Content.Media
{
    [Flags]
    public enum MediaLoadFlags
    {
        None = 0,
        AsNoTracking = 1 << 0,
        WithBlob = 1 << 1,
        WithTags = 1 << 2,
        WithTracks = 1 << 3,
        WithFolder = 1 << 4,
        Full = WithBlob | WithTags | WithTracks | WithFolder,
        FullNoTracking = Full | AsNoTracking
    }

    public enum DuplicateFileHandling
    {
        ThrowError,
        Overwrite,
        Rename
    }

    public enum DuplicateEntryHandling
    {
        Skip,
        Overwrite,
        Rename,
        ThrowError
    }

    /// <summary>What happens to the files of a deleted folder.</summary>
    public enum FileHandling
    {
        /// <summary>Files go to the trash (no folder).</summary>
        SoftDelete,
        /// <summary>Files move to the folder's album (root folder).</summary>
        MoveToRoot,
        /// <summary>Files are deleted permanently.</summary>
        Delete
    }

    /// <summary>File search. FolderId null or &lt;= 0: all folders. Deleted: search the trash instead of live files.</summary>
    public class MediaSearchQuery
    {
        [JsonProperty("folderId")]
        public int? FolderId { get; set; }

        /// <summary>Include files of sub folders of FolderId.</summary>
        [JsonProperty("deep")]
        public bool DeepSearch { get; set; }

        [JsonProperty("deleted")]
        public bool Deleted { get; set; }

        [JsonProperty("hidden")]
        public bool Hidden { get; set; }

        /// <summary>Part of the file name (or title/alt); '*' is a wildcard.</summary>
        [JsonProperty("term")]
        public string Term { get; set; }

        [JsonProperty("includeAlt")]
        public bool IncludeAltForTerm { get; set; }

        [JsonProperty("exact")]
        public bool ExactMatch { get; set; }

        /// <summary>Media type names ("image", "video", ...).</summary>
        [JsonProperty("types")]
        public string[] MediaTypes { get; set; }

        [JsonProperty("mimeTypes")]
        public string[] MimeTypes { get; set; }

        /// <summary>File extensions without dot.</summary>
        [JsonProperty("extensions")]
        public string[] Extensions { get; set; }

        /// <summary>Tag ids (a file must have one of them).</summary>
        [JsonProperty("tags")]
        public int[] Tags { get; set; }

        /// <summary>"Name", "Size", "CreatedOnUtc", "UpdatedOnUtc", "Extension" or "Id".</summary>
        [JsonProperty("sortBy")]
        public string SortBy { get; set; } = "Id";

        [JsonProperty("sortDesc")]
        public bool SortDesc { get; set; }

        [JsonProperty("pageIndex")]
        public int PageIndex { get; set; }

        /// <summary>0 or less: no paging.</summary>
        [JsonProperty("pageSize")]
        public int PageSize { get; set; }
    }

    public class MediaSearchResult : IEnumerable<MediaFileInfo>
    {
        private readonly IList<MediaFileInfo> _files;

        public MediaSearchResult(IList<MediaFileInfo> files, int totalCount, int pageIndex, int pageSize)
        {
            _files = files;
            TotalCount = totalCount;
            PageIndex = pageIndex;
            PageSize = pageSize;
        }

        public int TotalCount { get; }
        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalPages => PageSize <= 0 ? (TotalCount > 0 ? 1 : 0) : (TotalCount + PageSize - 1) / PageSize;
        public bool HasNextPage => PageIndex + 1 < TotalPages;
        public int Count => _files.Count;

        public IEnumerator<MediaFileInfo> GetEnumerator() => _files.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FileCountResult
    {
        /// <summary>Live (not deleted) files matching the query, all folders.</summary>
        [JsonProperty("total")]
        public int Total { get; set; }

        /// <summary>Deleted files matching the query.</summary>
        [JsonProperty("trash")]
        public int Trash { get; set; }

        /// <summary>Live files without folder.</summary>
        [JsonProperty("unassigned")]
        public int Unassigned { get; set; }

        [JsonProperty("transient")]
        public int Transient { get; set; }

        /// <summary>Live files per folder id (files directly in the folder).</summary>
        [JsonProperty("folders")]
        public IDictionary<int, int> Folders { get; set; } = new Dictionary<int, int>();
    }

    public class MediaFolderNode
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>"album/sub/sub".</summary>
        public string Path { get; set; }
        public int? ParentId { get; set; }
        public bool IsAlbum { get; set; }
        public string AlbumName { get; set; }
        public string Color { get; set; }
        public string OverlayIcon { get; set; }
        public string OverlayColor { get; set; }
        public bool CanDetectTracks { get; set; }
        /// <summary>Live files directly in the folder.</summary>
        public int FilesCount { get; set; }
    }

    public class MediaFolderInfo
    {
        public MediaFolderInfo(TreeNode<MediaFolderNode> node)
        {
            Node = node;
        }

        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public TreeNode<MediaFolderNode> Node { get; }

        [JsonProperty("id")]
        public int Id => Node.Value.Id;

        [JsonProperty("name")]
        public string Name => Node.Value.Name;

        [JsonProperty("path")]
        public string Path => Node.Value.Path;

        [JsonProperty("parentId")]
        public int? ParentId => Node.Value.ParentId;
    }

    public class DuplicateFileInfo
    {
        [JsonProperty("source")]
        public MediaFileInfo SourceFile { get; set; }

        [JsonProperty("dest")]
        public MediaFileInfo DestinationFile { get; set; }

        [JsonProperty("uniquePath")]
        public string UniquePath { get; set; }
    }

    public class FolderOperationResult
    {
        public string Operation { get; set; }
        public DuplicateEntryHandling DuplicateEntryHandling { get; set; }
        public MediaFolderInfo Folder { get; set; }
        public IList<DuplicateFileInfo> DuplicateFiles { get; set; } = new List<DuplicateFileInfo>();
    }

    public class FolderDeleteResult
    {
        public IList<int> DeletedFolderIds { get; set; } = new List<int>();
        public IList<string> DeletedFileNames { get; set; } = new List<string>();
        /// <summary>Files that could not be deleted (e.g. blob in use).</summary>
        public IList<string> LockedFileNames { get; set; } = new List<string>();
        /// <summary>Files still referenced by entities (the stand-in tracks no references, so always empty).</summary>
        public IList<string> TrackedFileNames { get; set; } = new List<string>();
    }

    public class FileOperationResult
    {
        [JsonProperty("operation")]
        public string Operation { get; set; }

        [JsonProperty("dupeFileHandling")]
        public DuplicateFileHandling DuplicateFileHandling { get; set; }

        /// <summary>The destination name was taken (the file was then renamed or overwrote it).</summary>
        [JsonProperty("isDupe")]
        public bool IsDuplicate { get; set; }

        [JsonProperty("source")]
        public MediaFileInfo SourceFile { get; set; }

        [JsonProperty("dest")]
        public MediaFileInfo DestinationFile { get; set; }

        [JsonProperty("uniquePath")]
        public string UniquePath { get; set; }
    }

    public class DuplicateMediaFileException : Exception
    {
        public DuplicateMediaFileException(string message, MediaFileInfo dupeFile, string uniquePath)
            : base(message)
        {
            File = dupeFile;
            UniquePath = uniquePath;
        }

        /// <summary>The existing file of that name.</summary>
        public MediaFileInfo File { get; }

        /// <summary>A free path in the same folder the file could be saved as instead.</summary>
        public string UniquePath { get; }
    }
}
