// Stand-in for the host platform (Smartstore): IMediaService, files and folders as rows of SmartDbContext with blobs on disk (MediaStorage).
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using Smartstore.Core.Data;

namespace Smartstore.Core.Content.Media
{
    public interface IMediaService
    {
        Task<MediaFileInfo> GetFileByIdAsync(int id, MediaLoadFlags flags = MediaLoadFlags.None);
        Task<MediaFileInfo> GetFileByPathAsync(string path, MediaLoadFlags flags = MediaLoadFlags.None);
        /// <summary>The existing files of the ids, in the order of the ids.</summary>
        Task<List<MediaFileInfo>> GetFilesByIdsAsync(int[] ids, MediaLoadFlags flags = MediaLoadFlags.AsNoTracking);
        Task<MediaSearchResult> SearchFilesAsync(MediaSearchQuery query, MediaLoadFlags flags = MediaLoadFlags.AsNoTracking);
        Task<FileCountResult> CountFilesGroupedAsync(MediaSearchQuery query);
        MediaFileInfo ConvertMediaFile(MediaFile file);

        string CombinePaths(params string[] paths);
        bool FolderExists(string path);
        bool FileExists(string path);

        /// <summary>Creates the folder and its missing parents; throws when the folder exists.</summary>
        Task<MediaFolderInfo> CreateFolderAsync(string path);
        /// <summary>destinationPath is the new full path, or an existing folder to move the folder into.</summary>
        Task<MediaFolderInfo> MoveFolderAsync(string path, string destinationPath);
        Task<FolderOperationResult> CopyFolderAsync(string path, string destinationPath, DuplicateEntryHandling dupeEntryHandling = DuplicateEntryHandling.Skip);
        Task<FolderDeleteResult> DeleteFolderAsync(string path, FileHandling fileHandling = FileHandling.SoftDelete);

        /// <summary>permanent: removes row and blob; else moves the file to the trash (Deleted = true).</summary>
        Task DeleteFileAsync(MediaFile file, bool permanent, bool force = false);
        /// <summary>Moves and/or renames the file to "folder/sub/name.ext".</summary>
        Task<MediaFileInfo> MoveFileAsync(MediaFile file, string destinationFileName, DuplicateFileHandling dupeFileHandling = DuplicateFileHandling.ThrowError);
        /// <summary>Replaces the content; the name keeps its base and takes the extension of newFileName.</summary>
        Task<MediaFileInfo> ReplaceFileAsync(MediaFile file, Stream inStream, string newFileName);
        Task<FileOperationResult> CopyFileAsync(MediaFileInfo file, string destinationFileName, DuplicateFileHandling dupeFileHandling = DuplicateFileHandling.ThrowError);
        /// <summary>Saves a new file at "folder/sub/name.ext" (the folder must exist).</summary>
        Task<MediaFileInfo> SaveFileAsync(string path, Stream stream, bool isTransient = true, DuplicateFileHandling dupeFileHandling = DuplicateFileHandling.ThrowError);
    }

    public class MediaService : IMediaService
    {
        private readonly SmartDbContext _db;
        private readonly MediaStorage _storage;
        private readonly IFolderService _folderService;

        public MediaService(SmartDbContext db, MediaStorage storage, IFolderService folderService)
        {
            _db = db;
            _storage = storage;
            _folderService = folderService;
        }

        #region Paths

        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return string.Join("/", parts);
        }

        public string CombinePaths(params string[] paths)
            => NormalizePath(string.Join("/", (paths ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x))));

        private static (string Dir, string Name) SplitFilePath(string path)
        {
            path = NormalizePath(path);
            var i = path.LastIndexOf('/');
            if (i <= 0)
                throw new ArgumentException($"'{path}' is not a file path of the form 'folder/name.ext'.", nameof(path));
            var name = path[(i + 1)..];
            ValidateName(name);
            return (path[..i], name);
        }

        private static void ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('\\'))
                throw new ArgumentException($"'{name}' is not a valid name.");
        }

        private sealed class FolderIndex
        {
            private readonly Dictionary<int, string> _paths = new();
            private readonly Dictionary<string, MediaFolder> _byPath = new(StringComparer.OrdinalIgnoreCase);

            public FolderIndex(List<MediaFolder> folders)
            {
                Folders = folders;
                var byId = folders.ToDictionary(x => x.Id);
                foreach (var folder in folders)
                {
                    var segments = new List<string>();
                    for (var f = folder; f != null && segments.Count < 64; f = f.ParentId is int pid && byId.TryGetValue(pid, out var p) ? p : null)
                        segments.Insert(0, f.Name);
                    var path = string.Join("/", segments);
                    _paths[folder.Id] = path;
                    _byPath.TryAdd(path, folder);
                }
            }

            public List<MediaFolder> Folders { get; }

            public MediaFolder Find(string path)
                => _byPath.TryGetValue(NormalizePath(path), out var f) ? f : null;

            public string GetPath(int? folderId)
                => folderId is int id && _paths.TryGetValue(id, out var p) ? p : string.Empty;

            /// <summary>The folder and all folders below it.</summary>
            public List<int> GetSubtreeIds(int folderId)
            {
                var result = new List<int> { folderId };
                for (var i = 0; i < result.Count; i++)
                    result.AddRange(Folders.Where(x => x.ParentId == result[i]).Select(x => x.Id));
                return result;
            }

            public MediaFolder GetAlbum(MediaFolder folder)
            {
                var byId = Folders.ToDictionary(x => x.Id);
                var f = folder;
                for (var n = 0; f.ParentId is int pid && byId.TryGetValue(pid, out var p) && n < 64; n++)
                    f = p;
                return f;
            }
        }

        private async Task<FolderIndex> LoadFoldersAsync(bool tracked = false)
            => new FolderIndex(tracked ? await _db.MediaFolders.ToListAsync() : await _db.MediaFolders.AsNoTracking().ToListAsync());

        public bool FolderExists(string path)
            => new FolderIndex(_db.MediaFolders.AsNoTracking().ToList()).Find(path) != null;

        public bool FileExists(string path)
        {
            var p = NormalizePath(path);
            var i = p.LastIndexOf('/');
            if (i <= 0)
                return false;
            var folder = new FolderIndex(_db.MediaFolders.AsNoTracking().ToList()).Find(p[..i]);
            var name = p[(i + 1)..].ToLower();
            return folder != null && _db.MediaFiles.Any(x => x.FolderId == folder.Id && !x.Deleted && x.Name.ToLower() == name);
        }

        #endregion

        #region Read

        public MediaFileInfo ConvertMediaFile(MediaFile file)
            => file == null ? null : Convert(file, new FolderIndex(_db.MediaFolders.AsNoTracking().ToList()));

        private MediaFileInfo Convert(MediaFile file, FolderIndex index)
            => new(file, _storage, index.GetPath(file.FolderId));

        private IQueryable<MediaFile> FilesQuery(MediaLoadFlags flags)
        {
            IQueryable<MediaFile> q = _db.MediaFiles.Include(x => x.Tags);
            return flags.HasFlag(MediaLoadFlags.AsNoTracking) ? q.AsNoTracking() : q;
        }

        public async Task<MediaFileInfo> GetFileByIdAsync(int id, MediaLoadFlags flags = MediaLoadFlags.None)
        {
            if (id <= 0)
                return null;
            var file = await FilesQuery(flags).FirstOrDefaultAsync(x => x.Id == id);
            return file == null ? null : Convert(file, await LoadFoldersAsync());
        }

        public async Task<MediaFileInfo> GetFileByPathAsync(string path, MediaLoadFlags flags = MediaLoadFlags.None)
        {
            var p = NormalizePath(path);
            var i = p.LastIndexOf('/');
            if (i <= 0)
                return null;
            var index = await LoadFoldersAsync();
            var folder = index.Find(p[..i]);
            if (folder == null)
                return null;
            var name = p[(i + 1)..].ToLower();
            var file = await FilesQuery(flags).FirstOrDefaultAsync(x => x.FolderId == folder.Id && !x.Deleted && x.Name.ToLower() == name);
            return file == null ? null : Convert(file, index);
        }

        public async Task<List<MediaFileInfo>> GetFilesByIdsAsync(int[] ids, MediaLoadFlags flags = MediaLoadFlags.AsNoTracking)
        {
            var distinct = (ids ?? Array.Empty<int>()).Where(x => x > 0).Distinct().ToArray();
            if (distinct.Length == 0)
                return new List<MediaFileInfo>();

            var files = await FilesQuery(flags).Where(x => distinct.Contains(x.Id)).ToListAsync();
            var index = await LoadFoldersAsync();
            return files.OrderBy(x => Array.IndexOf(distinct, x.Id)).Select(x => Convert(x, index)).ToList();
        }

        private IQueryable<MediaFile> ApplyFilters(IQueryable<MediaFile> q, MediaSearchQuery query, FolderIndex index, bool applyFolderAndDeleted)
        {
            query ??= new MediaSearchQuery();

            if (applyFolderAndDeleted)
            {
                q = q.Where(x => x.Deleted == query.Deleted);

                if (query.FolderId is int folderId && folderId > 0)
                {
                    if (query.DeepSearch)
                    {
                        var ids = index.GetSubtreeIds(folderId);
                        q = q.Where(x => x.FolderId != null && ids.Contains(x.FolderId.Value));
                    }
                    else
                    {
                        q = q.Where(x => x.FolderId == folderId);
                    }
                }
            }

            if (!query.Hidden)
                q = q.Where(x => !x.Hidden);

            if (!string.IsNullOrWhiteSpace(query.Term))
            {
                var term = query.Term.Trim();
                if (query.ExactMatch)
                {
                    var lower = term.ToLower();
                    q = q.Where(x => x.Name.ToLower() == lower || (query.IncludeAltForTerm && (x.Title.ToLower() == lower || x.Alt.ToLower() == lower)));
                }
                else
                {
                    var pattern = "%" + term.Replace("%", "").Replace("*", "%") + "%";
                    q = query.IncludeAltForTerm
                        ? q.Where(x => EF.Functions.Like(x.Name, pattern) || EF.Functions.Like(x.Title, pattern) || EF.Functions.Like(x.Alt, pattern))
                        : q.Where(x => EF.Functions.Like(x.Name, pattern));
                }
            }

            var types = Clean(query.MediaTypes);
            if (types.Length > 0)
                q = q.Where(x => types.Contains(x.MediaType));

            var mimes = Clean(query.MimeTypes);
            if (mimes.Length > 0)
                q = q.Where(x => mimes.Contains(x.MimeType));

            var exts = Clean(query.Extensions).Select(x => x.TrimStart('.')).ToArray();
            if (exts.Length > 0)
                q = q.Where(x => exts.Contains(x.Extension));

            var tags = (query.Tags ?? Array.Empty<int>()).Where(x => x > 0).ToArray();
            if (tags.Length > 0)
                q = q.Where(x => x.Tags.Any(t => tags.Contains(t.Id)));

            return q;

            // Values may come in as one comma separated form value.
            static string[] Clean(string[] values) => (values ?? Array.Empty<string>())
                .SelectMany(x => (x ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Select(x => x.ToLowerInvariant())
                .Distinct()
                .ToArray();
        }

        public async Task<MediaSearchResult> SearchFilesAsync(MediaSearchQuery query, MediaLoadFlags flags = MediaLoadFlags.AsNoTracking)
        {
            query ??= new MediaSearchQuery();
            var index = await LoadFoldersAsync();
            var q = ApplyFilters(FilesQuery(flags), query, index, true);

            var total = await q.CountAsync();

            var desc = query.SortDesc;
            q = (query.SortBy ?? string.Empty).ToLowerInvariant() switch
            {
                "name" => desc ? q.OrderByDescending(x => x.Name) : q.OrderBy(x => x.Name),
                "size" => desc ? q.OrderByDescending(x => x.Size) : q.OrderBy(x => x.Size),
                "createdonutc" or "createdon" => desc ? q.OrderByDescending(x => x.CreatedOnUtc) : q.OrderBy(x => x.CreatedOnUtc),
                "updatedonutc" or "updatedon" or "lastupdated" => desc ? q.OrderByDescending(x => x.UpdatedOnUtc) : q.OrderBy(x => x.UpdatedOnUtc),
                "extension" or "ext" => desc ? q.OrderByDescending(x => x.Extension) : q.OrderBy(x => x.Extension),
                "mediatype" or "type" => desc ? q.OrderByDescending(x => x.MediaType) : q.OrderBy(x => x.MediaType),
                _ => desc ? q.OrderByDescending(x => x.Id) : q.OrderBy(x => x.Id)
            };

            var pageIndex = Math.Max(0, query.PageIndex);
            if (query.PageSize > 0)
                q = q.Skip(pageIndex * query.PageSize).Take(query.PageSize);

            var files = await q.ToListAsync();
            return new MediaSearchResult(files.Select(x => Convert(x, index)).ToList(), total, pageIndex, query.PageSize);
        }

        public async Task<FileCountResult> CountFilesGroupedAsync(MediaSearchQuery query)
        {
            var index = await LoadFoldersAsync();
            var q = ApplyFilters(_db.MediaFiles.AsNoTracking(), query, index, false);

            var result = new FileCountResult
            {
                Total = await q.CountAsync(x => !x.Deleted),
                Trash = await q.CountAsync(x => x.Deleted),
                Unassigned = await q.CountAsync(x => !x.Deleted && x.FolderId == null),
                Transient = await q.CountAsync(x => !x.Deleted && x.IsTransient)
            };

            result.Folders = await q
                .Where(x => !x.Deleted && x.FolderId != null)
                .GroupBy(x => x.FolderId.Value)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count);

            return result;
        }

        #endregion

        #region Files

        private async Task<MediaFile> GetTrackedAsync(MediaFile file)
        {
            ArgumentNullException.ThrowIfNull(file);
            if (_db.Entry(file).State != EntityState.Detached)
                return file;
            return await _db.MediaFiles.Include(x => x.Tags).FirstOrDefaultAsync(x => x.Id == file.Id)
                ?? throw new InvalidOperationException($"Media file {file.Id} does not exist.");
        }

        private Task<MediaFile> FindFileAsync(int folderId, string name)
        {
            var lower = name.ToLower();
            return _db.MediaFiles.Include(x => x.Tags).FirstOrDefaultAsync(x => x.FolderId == folderId && !x.Deleted && x.Name.ToLower() == lower);
        }

        private async Task<string> GetUniqueNameAsync(int folderId, string name, int exceptFileId = 0)
        {
            var names = (await _db.MediaFiles.Where(x => x.FolderId == folderId && !x.Deleted && x.Id != exceptFileId).Select(x => x.Name).ToListAsync())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(name))
                return name;

            var baseName = Path.GetFileNameWithoutExtension(name);
            var ext = Path.GetExtension(name);
            for (var i = 1; ; i++)
            {
                var candidate = baseName + "-" + i + ext;
                if (!names.Contains(candidate))
                    return candidate;
            }
        }

        private static async Task<byte[]> ReadAllAsync(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            return ms.ToArray();
        }

        private static void SetContent(MediaFile file, string name, byte[] data)
        {
            var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            var type = MediaType.GetMediaType(ext);
            file.Extension = ext;
            file.MediaType = type.Name;
            file.MimeType = MediaType.GetMimeType(ext);
            file.Size = data.Length;
            file.Width = null;
            file.Height = null;

            if (type == MediaType.Image && ext != "svg" && data.Length > 0)
            {
                using var codec = SKCodec.Create(new MemoryStream(data));
                if (codec != null)
                {
                    file.Width = codec.Info.Width;
                    file.Height = codec.Info.Height;
                }
            }
        }

        private static void CheckSameExtension(string oldName, string newName)
        {
            if (!string.Equals(Path.GetExtension(oldName), Path.GetExtension(newName), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"The file extension cannot be changed ('{oldName}' -> '{newName}').");
        }

        public async Task<MediaFileInfo> SaveFileAsync(string path, Stream stream, bool isTransient = true, DuplicateFileHandling dupeFileHandling = DuplicateFileHandling.ThrowError)
        {
            var (dir, name) = SplitFilePath(path);
            var index = await LoadFoldersAsync();
            var folder = index.Find(dir) ?? throw new InvalidOperationException($"Media folder '{dir}' does not exist.");
            var data = await ReadAllAsync(stream);
            var now = DateTime.UtcNow;

            var existing = await FindFileAsync(folder.Id, name);
            if (existing != null)
            {
                switch (dupeFileHandling)
                {
                    case DuplicateFileHandling.ThrowError:
                        throw new DuplicateMediaFileException($"File '{CombinePaths(dir, existing.Name)}' already exists.",
                            Convert(existing, index), CombinePaths(dir, await GetUniqueNameAsync(folder.Id, name)));
                    case DuplicateFileHandling.Overwrite:
                        SetContent(existing, existing.Name, data);
                        existing.IsTransient = isTransient;
                        existing.UpdatedOnUtc = now;
                        await _db.SaveChangesAsync();
                        await _storage.WriteAsync(existing.Id, data);
                        return Convert(existing, index);
                    default:
                        name = await GetUniqueNameAsync(folder.Id, name);
                        break;
                }
            }

            var file = new MediaFile
            {
                Name = name,
                FolderId = folder.Id,
                IsTransient = isTransient,
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            };
            SetContent(file, name, data);
            _db.MediaFiles.Add(file);
            await _db.SaveChangesAsync();

            try
            {
                await _storage.WriteAsync(file.Id, data);
            }
            catch
            {
                _db.MediaFiles.Remove(file);
                await _db.SaveChangesAsync();
                throw;
            }

            return Convert(file, index);
        }

        /// <summary>
        /// The force argument is never read here because this stub keeps no file tracks, whereas
        /// Smartstore's MediaService refuses to delete a file that other entities still track
        /// unless force is set.
        /// </summary>
        public async Task DeleteFileAsync(MediaFile file, bool permanent, bool force = false)
        {
            var tracked = await GetTrackedAsync(file);
            if (permanent)
            {
                _db.MediaFiles.Remove(tracked);
                await _db.SaveChangesAsync();
                _storage.Delete(tracked.Id);
            }
            else
            {
                tracked.Deleted = true;
                tracked.UpdatedOnUtc = DateTime.UtcNow;
                await _db.SaveChangesAsync();
            }
            file.Deleted = true;
        }

        public async Task<MediaFileInfo> MoveFileAsync(MediaFile file, string destinationFileName, DuplicateFileHandling dupeFileHandling = DuplicateFileHandling.ThrowError)
        {
            var tracked = await GetTrackedAsync(file);
            var (dir, name) = SplitFilePath(destinationFileName);
            CheckSameExtension(tracked.Name, name);
            var index = await LoadFoldersAsync();
            var folder = index.Find(dir) ?? throw new InvalidOperationException($"Media folder '{dir}' does not exist.");

            if (folder.Id == tracked.FolderId && tracked.Name == name)
                return Convert(tracked, index);

            var existing = await FindFileAsync(folder.Id, name);
            if (existing != null && existing.Id != tracked.Id)
            {
                switch (dupeFileHandling)
                {
                    case DuplicateFileHandling.ThrowError:
                        throw new DuplicateMediaFileException($"File '{CombinePaths(dir, existing.Name)}' already exists.",
                            Convert(existing, index), CombinePaths(dir, await GetUniqueNameAsync(folder.Id, name)));
                    case DuplicateFileHandling.Overwrite:
                        _db.MediaFiles.Remove(existing);
                        await _db.SaveChangesAsync();
                        _storage.Delete(existing.Id);
                        break;
                    default:
                        name = await GetUniqueNameAsync(folder.Id, name, tracked.Id);
                        break;
                }
            }

            tracked.FolderId = folder.Id;
            tracked.Name = name;
            tracked.UpdatedOnUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            file.FolderId = tracked.FolderId;
            file.Name = tracked.Name;
            return Convert(tracked, index);
        }

        public async Task<MediaFileInfo> ReplaceFileAsync(MediaFile file, Stream inStream, string newFileName)
        {
            var tracked = await GetTrackedAsync(file);
            var data = await ReadAllAsync(inStream);
            var newExt = Path.GetExtension(newFileName ?? string.Empty).ToLowerInvariant();
            var name = tracked.Name;

            if (newExt.Length > 1 && !string.Equals(Path.GetExtension(name), newExt, StringComparison.OrdinalIgnoreCase))
            {
                if (MediaType.GetMediaType(newExt).Name != tracked.MediaType)
                    throw new InvalidOperationException($"A {tracked.MediaType} file cannot be replaced by a '{newExt}' file.");

                name = Path.GetFileNameWithoutExtension(name) + newExt;
                if (tracked.FolderId is int folderId)
                    name = await GetUniqueNameAsync(folderId, name, tracked.Id);
            }

            tracked.Name = name;
            SetContent(tracked, name, data);
            tracked.UpdatedOnUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync();
            await _storage.WriteAsync(tracked.Id, data);

            return Convert(tracked, await LoadFoldersAsync());
        }

        /// <summary>Copies source into a new file (target null) or over target; saves.</summary>
        private async Task<MediaFile> CopyFileCoreAsync(MediaFile source, int folderId, string name, MediaFile target)
        {
            var now = DateTime.UtcNow;
            var tagIds = (source.Tags ?? new List<MediaTag>()).Select(x => x.Id).ToArray();
            var tags = tagIds.Length > 0 ? await _db.MediaTags.Where(x => tagIds.Contains(x.Id)).ToListAsync() : new List<MediaTag>();

            if (target == null)
            {
                target = new MediaFile { Name = name, FolderId = folderId, CreatedOnUtc = now };
                _db.MediaFiles.Add(target);
            }

            target.Extension = source.Extension;
            target.MimeType = source.MimeType;
            target.MediaType = source.MediaType;
            target.Size = source.Size;
            target.Width = source.Width;
            target.Height = source.Height;
            target.Title = source.Title;
            target.Alt = source.Alt;
            target.AdminComment = source.AdminComment;
            target.Hidden = source.Hidden;
            target.IsTransient = false;
            target.UpdatedOnUtc = now;
            target.Tags.Clear();
            foreach (var tag in tags)
                target.Tags.Add(tag);

            await _db.SaveChangesAsync();
            _storage.Copy(source.Id, target.Id);
            return target;
        }

        public async Task<FileOperationResult> CopyFileAsync(MediaFileInfo file, string destinationFileName, DuplicateFileHandling dupeFileHandling = DuplicateFileHandling.ThrowError)
        {
            ArgumentNullException.ThrowIfNull(file);
            var (dir, name) = SplitFilePath(destinationFileName);
            CheckSameExtension(file.Name, name);
            var index = await LoadFoldersAsync();
            var folder = index.Find(dir) ?? throw new InvalidOperationException($"Media folder '{dir}' does not exist.");

            var result = new FileOperationResult { Operation = "copy", DuplicateFileHandling = dupeFileHandling, SourceFile = file };
            MediaFile target = null;

            var existing = await FindFileAsync(folder.Id, name);
            if (existing != null)
            {
                result.IsDuplicate = true;
                result.UniquePath = CombinePaths(dir, await GetUniqueNameAsync(folder.Id, name));

                switch (dupeFileHandling)
                {
                    case DuplicateFileHandling.ThrowError:
                        throw new DuplicateMediaFileException($"File '{CombinePaths(dir, existing.Name)}' already exists.", Convert(existing, index), result.UniquePath);
                    case DuplicateFileHandling.Overwrite:
                        if (existing.Id == file.Id)
                        {
                            result.DestinationFile = Convert(existing, index);
                            return result;
                        }
                        target = existing;
                        break;
                    default:
                        name = Path.GetFileName(result.UniquePath);
                        break;
                }
            }

            var copy = await CopyFileCoreAsync(file.File, folder.Id, name, target);
            result.DestinationFile = Convert(copy, index);
            return result;
        }

        #endregion

        #region Folders

        private MediaFolderInfo FolderInfo(int folderId)
            => new(_folderService.GetNodeById(folderId) ?? throw new InvalidOperationException($"Media folder {folderId} does not exist."));

        public async Task<MediaFolderInfo> CreateFolderAsync(string path)
        {
            path = NormalizePath(path);
            if (path.Length == 0)
                throw new ArgumentException("A folder path is required.", nameof(path));

            var segments = path.Split('/');
            foreach (var segment in segments)
                ValidateName(segment);

            var index = await LoadFoldersAsync(tracked: true);
            if (index.Find(path) != null)
                throw new InvalidOperationException($"Media folder '{path}' already exists.");

            int? parentId = null;
            var current = string.Empty;
            foreach (var segment in segments)
            {
                current = current.Length == 0 ? segment : current + "/" + segment;
                var folder = index.Find(current);
                if (folder == null)
                {
                    folder = new MediaFolder { Name = segment, ParentId = parentId };
                    _db.MediaFolders.Add(folder);
                    await _db.SaveChangesAsync();
                    index = await LoadFoldersAsync(tracked: true);
                }
                parentId = folder.Id;
            }

            return FolderInfo(parentId.Value);
        }

        /// <summary>
        /// The parent and name a folder gets for destinationPath: an existing other folder means "into it"
        /// (unless it is a sibling of the same parent: then the name is taken), else the path's parent and last segment.
        /// </summary>
        private static (MediaFolder Parent, string Name) ResolveDestination(FolderIndex index, MediaFolder source, string destinationPath)
        {
            var dest = NormalizePath(destinationPath);
            if (dest.Length == 0)
                throw new ArgumentException("A destination path is required.", nameof(destinationPath));

            var existing = index.Find(dest);
            if (existing != null && existing.Id != source.Id)
            {
                if (existing.ParentId == source.ParentId && existing.ParentId != null)
                    throw new InvalidOperationException($"Media folder '{dest}' already exists.");
                return (existing, source.Name);
            }

            var i = dest.LastIndexOf('/');
            if (i <= 0)
                throw new InvalidOperationException("A folder cannot become an album (root folder).");

            var name = dest[(i + 1)..];
            ValidateName(name);
            var parent = index.Find(dest[..i]) ?? throw new InvalidOperationException($"Media folder '{dest[..i]}' does not exist.");
            return (parent, name);
        }

        public async Task<MediaFolderInfo> MoveFolderAsync(string path, string destinationPath)
        {
            var index = await LoadFoldersAsync(tracked: true);
            var folder = index.Find(path) ?? throw new InvalidOperationException($"Media folder '{NormalizePath(path)}' does not exist.");
            if (folder.ParentId == null)
                throw new InvalidOperationException("An album (root folder) cannot be moved or renamed.");

            var (parent, name) = ResolveDestination(index, folder, destinationPath);
            if (index.GetSubtreeIds(folder.Id).Contains(parent.Id))
                throw new InvalidOperationException("A folder cannot be moved into itself.");

            if (index.Folders.Any(x => x.ParentId == parent.Id && x.Id != folder.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Media folder '{CombinePaths(index.GetPath(parent.Id), name)}' already exists.");

            folder.ParentId = parent.Id;
            folder.Name = name;
            await _db.SaveChangesAsync();

            return FolderInfo(folder.Id);
        }

        public async Task<FolderOperationResult> CopyFolderAsync(string path, string destinationPath, DuplicateEntryHandling dupeEntryHandling = DuplicateEntryHandling.Skip)
        {
            var index = await LoadFoldersAsync(tracked: true);
            var source = index.Find(path) ?? throw new InvalidOperationException($"Media folder '{NormalizePath(path)}' does not exist.");

            var dest = NormalizePath(destinationPath);
            var destFolder = index.Find(dest);
            MediaFolder parent;
            string name;
            if (destFolder != null && destFolder.Id != source.Id)
            {
                // An existing folder: copy into it.
                (parent, name) = (destFolder, source.Name);
            }
            else
            {
                var i = dest.LastIndexOf('/');
                if (i <= 0)
                    throw new InvalidOperationException("A folder cannot be copied to an album (root folder) path.");
                name = dest[(i + 1)..];
                ValidateName(name);
                parent = index.Find(dest[..i]) ?? throw new InvalidOperationException($"Media folder '{dest[..i]}' does not exist.");
            }

            if (index.GetSubtreeIds(source.Id).Contains(parent.Id))
                throw new InvalidOperationException("A folder cannot be copied into itself.");

            var result = new FolderOperationResult { Operation = "copy", DuplicateEntryHandling = dupeEntryHandling };

            var target = index.Folders.FirstOrDefault(x => x.ParentId == parent.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                if (dupeEntryHandling == DuplicateEntryHandling.ThrowError)
                    throw new InvalidOperationException($"Media folder '{CombinePaths(index.GetPath(parent.Id), name)}' already exists.");
                if (dupeEntryHandling == DuplicateEntryHandling.Rename)
                {
                    var names = index.Folders.Where(x => x.ParentId == parent.Id).Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var n = 1;
                    while (names.Contains(name + "-" + n))
                        n++;
                    name = name + "-" + n;
                    target = null;
                }
            }

            if (target == null)
            {
                target = new MediaFolder { Name = name, ParentId = parent.Id, Color = source.Color, OverlayIcon = source.OverlayIcon, OverlayColor = source.OverlayColor, CanDetectTracks = source.CanDetectTracks };
                _db.MediaFolders.Add(target);
                await _db.SaveChangesAsync();
            }

            await CopyFolderContentAsync(source, target, dupeEntryHandling, result, index.Folders.ToList());
            result.Folder = FolderInfo(target.Id);
            return result;
        }

        private async Task CopyFolderContentAsync(MediaFolder source, MediaFolder target, DuplicateEntryHandling handling, FolderOperationResult result, List<MediaFolder> sourceFolders)
        {
            var index = await LoadFoldersAsync();
            var targetPath = index.GetPath(target.Id);
            var files = await _db.MediaFiles.Include(x => x.Tags).Where(x => x.FolderId == source.Id && !x.Deleted).ToListAsync();

            foreach (var file in files)
            {
                var existing = await FindFileAsync(target.Id, file.Name);
                var name = file.Name;
                if (existing != null)
                {
                    switch (handling)
                    {
                        case DuplicateEntryHandling.Skip:
                            result.DuplicateFiles.Add(new DuplicateFileInfo
                            {
                                SourceFile = Convert(file, index),
                                DestinationFile = Convert(existing, index),
                                UniquePath = CombinePaths(targetPath, await GetUniqueNameAsync(target.Id, file.Name))
                            });
                            continue;
                        case DuplicateEntryHandling.ThrowError:
                            throw new DuplicateMediaFileException($"File '{CombinePaths(targetPath, existing.Name)}' already exists.",
                                Convert(existing, index), CombinePaths(targetPath, await GetUniqueNameAsync(target.Id, file.Name)));
                        case DuplicateEntryHandling.Overwrite:
                            await CopyFileCoreAsync(file, target.Id, existing.Name, existing);
                            continue;
                        default:
                            name = await GetUniqueNameAsync(target.Id, file.Name);
                            break;
                    }
                }

                await CopyFileCoreAsync(file, target.Id, name, null);
            }

            // Children as they were before the copy started (the copy itself is never among them).
            foreach (var child in sourceFolders.Where(x => x.ParentId == source.Id).ToList())
            {
                var childTarget = await _db.MediaFolders.FirstOrDefaultAsync(x => x.ParentId == target.Id && x.Name.ToLower() == child.Name.ToLower());
                if (childTarget == null)
                {
                    childTarget = new MediaFolder { Name = child.Name, ParentId = target.Id, Color = child.Color, OverlayIcon = child.OverlayIcon, OverlayColor = child.OverlayColor, CanDetectTracks = child.CanDetectTracks };
                    _db.MediaFolders.Add(childTarget);
                    await _db.SaveChangesAsync();
                }
                await CopyFolderContentAsync(child, childTarget, handling, result, sourceFolders);
            }
        }

        public async Task<FolderDeleteResult> DeleteFolderAsync(string path, FileHandling fileHandling = FileHandling.SoftDelete)
        {
            var index = await LoadFoldersAsync(tracked: true);
            var folder = index.Find(path) ?? throw new InvalidOperationException($"Media folder '{NormalizePath(path)}' does not exist.");
            if (folder.ParentId == null)
                throw new InvalidOperationException("An album (root folder) cannot be deleted.");

            var ids = index.GetSubtreeIds(folder.Id);
            var album = index.GetAlbum(folder);
            var files = await _db.MediaFiles.Include(x => x.Tags).Where(x => x.FolderId != null && ids.Contains(x.FolderId.Value)).ToListAsync();
            var result = new FolderDeleteResult();
            var blobsToDelete = new List<MediaFile>();

            foreach (var file in files)
            {
                switch (fileHandling)
                {
                    case FileHandling.Delete:
                        _db.MediaFiles.Remove(file);
                        blobsToDelete.Add(file);
                        result.DeletedFileNames.Add(file.Name);
                        break;
                    case FileHandling.MoveToRoot:
                        file.Name = await GetUniqueNameAsync(album.Id, file.Name);
                        file.FolderId = album.Id;
                        file.UpdatedOnUtc = DateTime.UtcNow;
                        await _db.SaveChangesAsync();
                        break;
                    default:
                        file.Deleted = true;
                        file.FolderId = null;
                        file.UpdatedOnUtc = DateTime.UtcNow;
                        result.DeletedFileNames.Add(file.Name);
                        break;
                }
            }

            _db.MediaFolders.RemoveRange(index.Folders.Where(x => ids.Contains(x.Id)));
            await _db.SaveChangesAsync();

            foreach (var file in blobsToDelete)
            {
                try
                {
                    _storage.Delete(file.Id);
                }
                catch (IOException)
                {
                    result.LockedFileNames.Add(file.Name);
                }
            }

            foreach (var id in ids)
                result.DeletedFolderIds.Add(id);
            return result;
        }

        #endregion
    }
}
