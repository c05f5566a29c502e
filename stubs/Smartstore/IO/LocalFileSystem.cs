// Stand-in for the host platform (Smartstore): a file system rooted in a local folder (App_Data) and a local directory entry.
using System.Text;
using Microsoft.Extensions.FileProviders;

namespace Smartstore.IO
{
    /// <summary>
    /// Smartstore's IFileSystem also offers file entries, enumeration and async variants, but this
    /// stub has only path mapping, existence checks and text read, write and delete.
    /// </summary>
    public interface IFileSystem
    {
        /// <summary>Physical root folder.</summary>
        string Root { get; }
        string MapPath(string subpath);
        bool FileExists(string subpath);
        bool DirectoryExists(string subpath);
        string ReadAllText(string subpath, Encoding encoding = null);
        void WriteAllText(string subpath, string contents, Encoding encoding = null);
        bool TryDeleteFile(string subpath);
        IDirectory GetDirectory(string subpath);
    }

    /// <summary>A directory; also an <see cref="IFileInfo"/> with a real PhysicalPath.</summary>
    public interface IDirectory : IFileInfo
    {
    }

    public class LocalFileSystem : IFileSystem
    {
        public LocalFileSystem(string root)
        {
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Root);
        }

        public string Root { get; }

        public string MapPath(string subpath)
        {
            var relative = (subpath ?? string.Empty).Replace('\\', '/').TrimStart('/', '~').TrimStart('/');
            var full = Path.GetFullPath(Path.Combine(Root, relative));
            if (!full.StartsWith(Root, StringComparison.Ordinal))
                throw new UnauthorizedAccessException($"Path '{subpath}' is outside of '{Root}'.");
            return full;
        }

        public bool FileExists(string subpath) => File.Exists(MapPath(subpath));

        public bool DirectoryExists(string subpath) => Directory.Exists(MapPath(subpath));

        public string ReadAllText(string subpath, Encoding encoding = null)
            => File.ReadAllText(MapPath(subpath), encoding ?? Encoding.UTF8);

        public void WriteAllText(string subpath, string contents, Encoding encoding = null)
        {
            var path = MapPath(subpath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, contents ?? string.Empty, encoding ?? Encoding.UTF8);
        }

        public bool TryDeleteFile(string subpath)
        {
            try
            {
                var path = MapPath(subpath);
                if (!File.Exists(path))
                    return false;
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public IDirectory GetDirectory(string subpath) => new LocalDirectory(MapPath(subpath));
    }

    public class LocalDirectory : IDirectory
    {
        public LocalDirectory(string physicalPath)
        {
            PhysicalPath = Path.GetFullPath(physicalPath);
        }

        public bool Exists => Directory.Exists(PhysicalPath);
        public long Length => -1;
        public string PhysicalPath { get; }
        public string Name => Path.GetFileName(PhysicalPath.TrimEnd(Path.DirectorySeparatorChar));
        public DateTimeOffset LastModified => Exists ? Directory.GetLastWriteTimeUtc(PhysicalPath) : DateTimeOffset.MinValue;
        public bool IsDirectory => true;

        public Stream CreateReadStream() => throw new InvalidOperationException("Cannot read a directory as a stream.");

        public LocalDirectory Create()
        {
            Directory.CreateDirectory(PhysicalPath);
            return this;
        }
    }
}
