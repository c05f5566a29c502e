// Stand-in for the host platform (Smartstore): MediaFileInfo, a media file row with its folder path, URLs and blob access.
using Newtonsoft.Json;

namespace Smartstore.Core.Content.Media
{
    public class MediaFileInfo
    {
        private readonly MediaStorage _storage;

        public MediaFileInfo(MediaFile file, MediaStorage storage, string directory)
        {
            File = file ?? throw new ArgumentNullException(nameof(file));
            _storage = storage;
            Directory = directory ?? string.Empty;
        }

        /// <summary>The entity; tracked by the scoped SmartDbContext unless loaded with AsNoTracking.</summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public MediaFile File { get; }

        [JsonProperty("id")]
        public int Id => File.Id;

        [JsonProperty("folderId")]
        public int? FolderId => File.FolderId;

        [JsonProperty("name")]
        public string Name => File.Name;

        [JsonProperty("title")]
        public string Title => File.Title;

        [JsonProperty("alt")]
        public string Alt => File.Alt;

        [JsonProperty("ext")]
        public string Extension => File.Extension;

        [JsonProperty("mime")]
        public string MimeType => File.MimeType;

        [JsonProperty("type")]
        public string MediaType => File.MediaType;

        [JsonProperty("size")]
        public long Size => File.Size;

        [JsonProperty("width")]
        public int? Width => File.Width;

        [JsonProperty("height")]
        public int? Height => File.Height;

        [JsonProperty("deleted")]
        public bool Deleted => File.Deleted;

        [JsonProperty("isTransient")]
        public bool IsTransient => File.IsTransient;

        [JsonProperty("createdOn")]
        public DateTime CreatedOn => File.CreatedOnUtc;

        [JsonProperty("lastUpdated")]
        public DateTime LastModified => File.UpdatedOnUtc;

        [JsonProperty("tags")]
        public IEnumerable<string> TagNames => File.Tags?.Select(x => x.Name) ?? Enumerable.Empty<string>();

        /// <summary>Folder path, e.g. "catalog/sub".</summary>
        [JsonProperty("dir")]
        public string Directory { get; }

        /// <summary>Full path, e.g. "catalog/sub/name.jpg".</summary>
        [JsonProperty("path")]
        public string Path => Directory.Length > 0 ? Directory + "/" + Name : Name;

        [JsonProperty("url")]
        public string Url => GetUrl();

        [JsonProperty("thumbUrl")]
        public string ThumbUrl => GetUrl(256, string.Empty);

        /// <summary>"/media/{id}/{name}".</summary>
        public string GetUrl() => GetUrl(0, string.Empty);

        /// <summary>"{host}/media/{id}/{name}", with "?size=N" for a thumbnail (images only).</summary>
        public string GetUrl(int thumbnailSize, string host)
        {
            // Only the id and the name make up the URL in this stub, whereas Smartstore's media
            // URLs also carry the folder path between them, as in "/media/{id}/{folder}/{name}".
            var url = (host ?? string.Empty).TrimEnd('/') + "/media/" + Id + "/" + Uri.EscapeDataString(Name ?? string.Empty);
            if (thumbnailSize > 0 && MediaType == Media.MediaType.Image.Name)
                url += "?size=" + thumbnailSize;
            return url;
        }

        /// <summary>Opens the blob for reading (FileNotFoundException when the blob is missing).</summary>
        public Task<Stream> OpenReadAsync()
            => Task.FromResult<Stream>(new FileStream(_storage.GetBlobPath(Id), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true));

        public override string ToString() => Path;
    }
}
