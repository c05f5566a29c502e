// Stand-in for the host platform (Smartstore): media types (image, video, audio, document, text, binary) and extension/mime lookup.
using Microsoft.AspNetCore.StaticFiles;

namespace Smartstore.Core.Content.Media
{
    public sealed class MediaType
    {
        private static readonly FileExtensionContentTypeProvider _mimeProvider = new();
        private static readonly Dictionary<string, MediaType> _byExtension = new(StringComparer.OrdinalIgnoreCase);

        public static readonly MediaType Image = new("image", "png", "jpg", "jpeg", "jfif", "gif", "webp", "bmp", "svg", "ico", "tif", "tiff", "avif");
        public static readonly MediaType Video = new("video", "mp4", "webm", "ogv", "mov", "m4v", "avi", "mkv", "wmv");
        public static readonly MediaType Audio = new("audio", "mp3", "wav", "ogg", "oga", "m4a", "aac", "flac", "weba");
        public static readonly MediaType Document = new("document", "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods", "odp", "rtf");
        public static readonly MediaType Text = new("text", "txt", "csv", "md", "json", "xml", "html", "htm", "css", "js");
        public static readonly MediaType Binary = new("bin");

        private MediaType(string name, params string[] extensions)
        {
            Name = name;
            DefaultExtensions = extensions;
            foreach (var ext in extensions)
                _byExtension[ext] = this;
        }

        public string Name { get; }

        public string[] DefaultExtensions { get; }

        public override string ToString() => Name;

        public static implicit operator string(MediaType type) => type?.Name;

        /// <summary>The media type of a file extension (with or without dot); unknown extensions are Binary.</summary>
        public static MediaType GetMediaType(string extension)
        {
            extension = (extension ?? string.Empty).TrimStart('.');
            return _byExtension.TryGetValue(extension, out var type) ? type : Binary;
        }

        /// <summary>The mime type of a file extension (with or without dot), "application/octet-stream" when unknown.</summary>
        public static string GetMimeType(string extension)
        {
            extension = (extension ?? string.Empty).TrimStart('.');
            return _mimeProvider.TryGetContentType("f." + extension, out var mime) ? mime : "application/octet-stream";
        }
    }
}
