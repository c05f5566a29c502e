// Stand-in for the host platform (Smartstore): the media blob store on disk (<App_Data>/Media/Storage/{id}.bin, thumbnails in <App_Data>/Media/Thumbs).
using Smartstore.Engine;

namespace Smartstore.Core.Content.Media
{
    /// <summary>
    /// Unlike the host's MediaStorage, which is an entity holding blob bytes, this stub keeps blobs
    /// as files on disk.
    /// </summary>
    public class MediaStorage
    {
        public MediaStorage(IApplicationContext appContext)
            : this(appContext.AppDataRoot.MapPath("Media"))
        {
        }

        public MediaStorage(string root)
        {
            Root = root;
            Directory.CreateDirectory(StorageRoot);
            Directory.CreateDirectory(ThumbsRoot);
        }

        public string Root { get; }
        public string StorageRoot => Path.Combine(Root, "Storage");
        public string ThumbsRoot => Path.Combine(Root, "Thumbs");

        public string GetBlobPath(int fileId) => Path.Combine(StorageRoot, fileId.ToString("0000000") + ".bin");

        public string GetThumbPath(int fileId, int size, string extension)
            => Path.Combine(ThumbsRoot, fileId.ToString("0000000") + "-" + size + "." + extension);

        public bool Exists(int fileId) => File.Exists(GetBlobPath(fileId));

        public async Task WriteAsync(int fileId, byte[] data)
        {
            await File.WriteAllBytesAsync(GetBlobPath(fileId), data);
            DeleteThumbs(fileId);
        }

        public void Copy(int sourceId, int targetId)
        {
            if (Exists(sourceId))
                File.Copy(GetBlobPath(sourceId), GetBlobPath(targetId), overwrite: true);
            DeleteThumbs(targetId);
        }

        public void Delete(int fileId)
        {
            var path = GetBlobPath(fileId);
            if (File.Exists(path))
                File.Delete(path);
            DeleteThumbs(fileId);
        }

        public void DeleteThumbs(int fileId)
        {
            foreach (var thumb in Directory.EnumerateFiles(ThumbsRoot, fileId.ToString("0000000") + "-*"))
            {
                try { File.Delete(thumb); } catch (IOException) { }
            }
        }
    }
}
