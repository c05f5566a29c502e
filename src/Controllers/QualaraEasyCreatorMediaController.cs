/*
 * Serves the admin media manager UI: its view, the folder tree, file listing, folder and file
 * create/rename/move/copy/delete, trash handling, ZIP downloads, metadata and tag editing, and
 * WebP conversion. Every action first passes through OnActionExecuting, which swaps in an
 * "EcInactive" view when the plugin is switched off. The mutating actions mostly wrap
 * IMediaService calls in try/catch and report through a MediaOperationResultModel (operation name,
 * per-id data, duplicates, errors) returned as JSON, so a failure still yields a normal JSON
 * response. SmartDbContext is used directly where the code works on entities itself (restoring
 * trash, creating and assigning tags, tag and extension lists). Multi-file downloads are built as
 * a ZIP in a tenant temp file that is deleted when the response stream closes.
 */
using System.IO.Compression;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.MediaManager;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc.Filters;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Localization;
using Smartstore.Web.Controllers;

namespace QUALARA.EasyCreator.Controllers;

/// <summary>
/// The relative routes on the actions below are appended to this prefix, and "[area]" is replaced
/// by the controller's area.
/// </summary>
[Route("[area]/crseasycreator/media")]
public class QualaraEasyCreatorMediaController : AdminController
{
    /// <summary>
    /// Used directly for the entity work the media service calls here don't cover: the restore
    /// flag, tag creation and the tag and extension lists.
    /// </summary>
    private readonly SmartDbContext        _db;
    private readonly IMediaService         _mediaService;
    private readonly IFolderService        _folderService;
    private readonly ILanguageService      _languageService;
    private readonly ILocalizedEntityService _localizedEntityService;
    /// <summary>
    /// Only used by ConvertToWebp to find the WebP format and to load and re-encode images.
    /// </summary>
    private readonly Smartstore.Imaging.IImageFactory _imageFactory;
    private readonly MediaSettings         _mediaSettings;
    private readonly ILogger<QualaraEasyCreatorMediaController> _logger;
    /// <summary>
    /// Feature flags: PluginActive gates every action, and MediaManagerActive gates the Index view.
    /// </summary>
    private readonly IEasyCreatorFeatures  _features;

    public QualaraEasyCreatorMediaController(
        SmartDbContext           db,
        IMediaService            mediaService,
        IFolderService           folderService,
        ILanguageService         languageService,
        ILocalizedEntityService  localizedEntityService,
        Smartstore.Imaging.IImageFactory imageFactory,
        MediaSettings            mediaSettings,
        ILogger<QualaraEasyCreatorMediaController> logger,
        IEasyCreatorFeatures     features)
    {
        _db                     = db;
        _mediaService           = mediaService;
        _folderService          = folderService;
        _languageService        = languageService;
        _localizedEntityService = localizedEntityService;
        _imageFactory           = imageFactory;
        _mediaSettings          = mediaSettings;
        _logger                 = logger;
        _features               = features;
    }

    /// <summary>
    /// Runs before every action. Setting context.Result short-circuits the action, so even the JSON
    /// endpoints answer with the HTML "EcInactive" view while the plugin is inactive. The base
    /// filter logic is skipped in that case.
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        if (!_features.PluginActive)
        {
            ViewBag.EcInactiveTitle = T("Plugins.QUALARA.EasyCreator.Feature.PluginInactiveTitle").Value;
            ViewBag.EcInactiveBody  = T("Plugins.QUALARA.EasyCreator.Feature.PluginInactiveBody").Value;
            context.Result = View("EcInactive");
            return;
        }
        base.OnActionExecuting(context);
    }

    // ── MediaManager UI ───────────────────────────────────────────────

    [HttpGet("")]
    [HttpGet("index")]
    public IActionResult Index(MediaManagerOptions options)
    {
        // The mere presence of the "pickMode" key, whatever its value, lets the picker open the
        // view even when the media manager feature is disabled.
        if (!Request.Query.ContainsKey("pickMode") && !_features.MediaManagerActive)
        {
            ViewBag.EcInactiveTitle = T("Plugins.QUALARA.EasyCreator.Feature.FileManagerDisabledTitle").Value;
            ViewBag.EcInactiveBody  = T("Plugins.QUALARA.EasyCreator.Feature.MediaManagerDisabled").Value;
            return View("EcInactive");
        }

        // These values are set on the server and overwrite anything bound from the query string.
        options.DefaultThumbSize  = _mediaSettings.ProductThumbPictureSize;
        options.LanguagesCount    = _languageService.GetAllLanguages(true).Count;
        options.MaxFileSize       = _mediaSettings.MaxUploadFileSize;
        return View(options);
    }

    // ── Folder Operations ──────────────────────────────────────────────

    [HttpPost("folders")]
    public async Task<IActionResult> Folders(MediaSearchQuery query)
    {
        // The counts follow the query's filters and are handed to ConvertFolder, so each folder's
        // NumFiles reflects the filtered count rather than its stored total.
        var counts = await _mediaService.CountFilesGroupedAsync(query);
        var model = ConvertFolder(_folderService.GetRootNode(), counts);

        // This runs before the insert below, so BeginGroup marks the first real folder and not one
        // of the two virtual entries placed ahead of it.
        if (model.Children.Count > 0)
        {
            model.Children.First().BeginGroup = true;
        }

        model.Children.InsertRange(0, new[]
        {
            new FolderModel
            {
                // Negative ids and "?"-prefixed paths mark virtual entries. DownloadFolder
                // recognizes "?trash" to list deleted files.
                Id        = -500,
                Name      = T("Plugins.QUALARA.EasyCreator.MM.AllFiles"),
                Path      = "?total",
                Depth     = 1,
                Icon      = "fa-photo-video",
                Color     = "inherit",
                NumFiles  = counts.Total,
            },
            new FolderModel
            {
                Id        = -400,
                Name      = T("Common.Trash"),
                Path      = "?trash",
                Depth     = 1,
                Icon      = "fa-trash",
                Color     = "var(--danger)",
                NumFiles  = counts.Trash,
            }
        });

        return Json(model);
    }

    [HttpPost("countfiles")]
    public async Task<IActionResult> CountFiles(MediaSearchQuery query)
    {
        var counts = await _mediaService.CountFilesGroupedAsync(query);
        return Json(counts);
    }

    // ── File listing ───────────────────────────────────────────────────

    [HttpPost("files")]
    public async Task<IActionResult> Files(int? folderId, MediaSearchQuery query)
    {
        // The folderId parameter always overwrites any FolderId bound into the query.
        query.FolderId = folderId;

        var files = await _mediaService.SearchFilesAsync(query, MediaLoadFlags.AsNoTracking);

        // Returns the paging state together with the current page's items as a flat list.
        return Json(new
        {
            files.TotalCount,
            files.PageIndex,
            files.HasNextPage,
            items = files.ToList(),
        });
    }

    // ── Folder CRUD ────────────────────────────────────────────────────

    [HttpPost("createfolder")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> CreateFolder(string path, string name)
    {
        // Errors are stored on the model instead of thrown, so the client always gets a JSON body
        // and reads the Exception from it.
        var model = new MediaOperationResultModel { Operation = "createFolder" };

        try
        {
            // The folder's full path is the parent path with the new name appended, and that full
            // path is what CreateFolderAsync receives.
            path = _mediaService.CombinePaths(path, name);
            var result = await _mediaService.CreateFolderAsync(path);
            // The created folder is converted without counts, so its NumFiles comes from the
            // node's own FilesCount.
            model.Data[result.Id] = ConvertFolder(result.Node);
        }
        catch (Exception ex)
        {
            model.Exception = ex;
        }

        return Json(model);
    }

    [HttpPost("renamefolder")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> RenameFolder(string path, string newName)
    {
        var model = new MediaOperationResultModel { Operation = "renameFolder" };

        try
        {
            // A rename is a move inside the same parent: the parent is taken from the current path
            // with Path.GetDirectoryName and the new name is appended to it.
            var destPath = _mediaService.CombinePaths(Path.GetDirectoryName(path), newName);
            var result = await _mediaService.MoveFolderAsync(path, destPath);
            model.Data[result.Id] = ConvertFolder(result.Node);
        }
        catch (Exception ex)
        {
            model.Exception = ex;
        }

        return Json(model);
    }

    [HttpPost("movefolder")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> MoveFolder(string path, string destPath)
    {
        var model = new MediaOperationResultModel { Operation = "moveFolder" };

        try
        {
            var result = await _mediaService.MoveFolderAsync(path, destPath);
            model.Data[result.Id] = ConvertFolder(result.Node);
        }
        catch (Exception ex)
        {
            model.Exception = ex;
        }

        return Json(model);
    }

    [HttpPost("copyfolder")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> CopyFolder(string path, string destPath,
        DuplicateEntryHandling dupeEntryHandling = DuplicateEntryHandling.Skip)
    {
        var model = new MediaOperationResultModel { Operation = "copyFolder" };

        try
        {
            // With the default Skip, entries that already exist at the destination are not
            // overwritten. Any duplicates are reported back through DupeFiles.
            var result = await _mediaService.CopyFolderAsync(path, destPath, dupeEntryHandling);
            model.Data[result.Folder.Id] = ConvertFolder(result.Folder.Node);
            model.DupeFiles = result.DuplicateFiles;
        }
        catch (Exception ex)
        {
            model.Exception = ex;
        }

        return Json(model);
    }

    [HttpPost("deletefolder")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> DeleteFolder(string path,
        FileHandling fileHandling = FileHandling.Delete)
    {
        var model = new MediaOperationResultModel { Operation = "deleteFolder" };

        try
        {
            // By default (FileHandling.Delete) the files inside are deleted along with the folder.
            var result = await _mediaService.DeleteFolderAsync(path, fileHandling);
            // Unlike the other operations, the results are stored under fixed string keys, one
            // list per outcome.
            model.Data["deletedFolderIds"] = result.DeletedFolderIds;
            model.Data["lockedFileNames"]  = result.LockedFileNames;
            model.Data["deletedFileNames"] = result.DeletedFileNames;
            model.Data["trackedFileNames"] = result.TrackedFileNames;
        }
        catch (Exception ex)
        {
            model.Exception = ex;
        }

        return Json(model);
    }

    [HttpGet("downloadfolder")]
    public async Task<IActionResult> DownloadFolder(int id, string path = null)
    {
        // Only the first page of up to 1000 files is archived. For the virtual trash entry (path
        // "?trash") the search returns deleted files instead.
        var files = await _mediaService.SearchFilesAsync(new MediaSearchQuery
        {
            FolderId = id,
            Deleted  = path == "?trash",
            PageSize = 1000,
        }, MediaLoadFlags.AsNoTracking);

        // For a real folder the node's name is used. Otherwise the path minus its "?" is used, or
        // "media" when no path is given. For example, id -400 with path "?trash" gives
        // "trash-media.zip", and id 0 with no path gives "media-media.zip".
        var folderName = (id > 0 ? _folderService.GetNodeById(id)?.Value : null)?.Name ?? (path ?? "media").Trim('?');
        var fileName   = folderName + "-media.zip";

        return await DownloadFilesArchive(files, fileName);
    }

    // ── File Operations ───────────────────────────────────────────────

    [HttpPost("deletefiles")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> DeleteFiles(int[] ids, bool permanent = false)
    {
        // Each file is deleted on its own, so one failure does not stop the rest. Successes are
        // keyed by file id and failures are recorded with AddFileError. Without permanent the
        // files are soft-deleted.
        var files  = await _mediaService.GetFilesByIdsAsync(ids, MediaLoadFlags.WithTracks);
        var model  = new MediaOperationResultModel { Operation = "delete" };

        foreach (var file in files)
        {
            try
            {
                await _mediaService.DeleteFileAsync(file.File, permanent);
                model.Data[file.Id] = file;
            }
            catch (Exception ex)
            {
                model.AddFileError(file, ex);
            }
        }

        return Json(model);
    }

    [HttpPost("emptytrash")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> EmptyTrash()
    {
        // Every deleted file found by the search is removed permanently, with force set, and
        // results are collected per file the same way as in DeleteFiles.
        var files = await _mediaService.SearchFilesAsync(new MediaSearchQuery { Deleted = true }, MediaLoadFlags.AsNoTracking);
        var model = new MediaOperationResultModel { Operation = "emptyTrash" };

        foreach (var file in files)
        {
            try
            {
                await _mediaService.DeleteFileAsync(file.File, permanent: true, force: true);
                model.Data[file.Id] = file;
            }
            catch (Exception ex)
            {
                model.AddFileError(file, ex);
            }
        }

        return Json(model);
    }

    [HttpPost("restorefiles")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> RestoreFiles(int[] ids)
    {
        // The entities are loaded without AsNoTracking, so clearing the Deleted flag below is
        // picked up by the single SaveChangesAsync after the loop.
        var files    = await _mediaService.GetFilesByIdsAsync(ids, MediaLoadFlags.None);
        var model    = new MediaOperationResultModel { Operation = "restore" };
        var restored = new List<string>();
        var skipped  = new List<string>();

        try
        {
            foreach (var file in files)
            {
                // A file can only go back to a folder it is assigned to. Files with FolderId 0 or
                // less are listed as skipped instead of restored.
                if (file.FolderId > 0)
                {
                    file.File.Deleted = false;
                    restored.Add(file.Name);
                    continue;
                }

                // Skip files without a valid folder assignment.
                skipped.Add(file.Name);
            }

            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            model.Exception = ex;
        }

        // Both name lists are added after the try, so they are returned even when an exception is
        // stored on the model.
        model.Data["filesRestored"] = restored;
        model.Data["filesSkipped"]  = skipped;

        return Json(model);
    }

    [HttpPost("renamefile")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> RenameFile(int id, string newName)
    {
        var model = new MediaOperationResultModel { Operation = "renameFile" };

        try
        {
            // A missing file becomes an exception and is therefore reported through
            // model.Exception like any other failure.
            var file = await _mediaService.GetFileByIdAsync(id) ?? throw new InvalidOperationException("File not found.");
            // The file stays in its current directory and only its name changes.
            var destPath = _mediaService.CombinePaths(file.Directory, newName);
            var result = await _mediaService.MoveFileAsync(file.File, destPath);
            model.Data[id] = result;
        }
        catch (Exception ex)
        {
            model.Exception = ex;
        }

        return Json(model);
    }

    [HttpPost("replacefile")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> ReplaceFile(int id)
    {
        var model = new MediaOperationResultModel { Operation = "replaceFile" };

        try
        {
            var file = await _mediaService.GetFileByIdAsync(id) ?? throw new InvalidOperationException("File not found.");
            // Only the first uploaded form file is used. The stream is disposed when the try block
            // ends.
            var upload = Request.Form.Files.FirstOrDefault() ?? throw new InvalidOperationException("No file uploaded.");

            using var stream = upload.OpenReadStream();
            var result = await _mediaService.ReplaceFileAsync(file.File, stream, upload.FileName);
            model.Data[id] = result;
        }
        catch (Exception ex)
        {
            model.Exception = ex;
        }

        return Json(model);
    }

    [HttpPost("movefiles")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> MoveFiles(FileDestination[] files,
        DuplicateFileHandling dupeHandling = DuplicateFileHandling.ThrowError)
    {
        // Maps each file id to its requested destination, so each loaded file can be matched back
        // to its target by id.
        var dict = files.ToDictionarySafe(x => x.FileId);
        var model = new MediaOperationResultModel { Operation = "moveFile" };

        foreach (var file in await _mediaService.GetFilesByIdsAsync(dict.Keys.ToArray()))
        {
            try
            {
                // The destination is the target folder plus the file's current name, so a move
                // never renames the file.
                var destPath = _mediaService.CombinePaths(dict[file.Id].DestPath, file.Name);
                var result = await _mediaService.MoveFileAsync(file.File, destPath, dupeHandling);
                model.Data[file.Id] = result;
            }
            catch (DuplicateMediaFileException ex)
            {
                model.DupeFiles.Add(new DuplicateFileInfo
                {
                    SourceFile      = file,
                    DestinationFile = ex.File,
                    UniquePath      = ex.UniquePath,
                });
            }
            catch (Exception ex)
            {
                model.AddFileError(file, ex);
            }
        }

        return Json(model);
    }

    [HttpPost("copyfiles")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> CopyFiles(FileDestination[] files,
        DuplicateFileHandling dupeHandling = DuplicateFileHandling.ThrowError)
    {
        var dict = files.ToDictionarySafe(x => x.FileId);
        var model = new MediaOperationResultModel { Operation = "copyFile" };

        // The files are loaded with their blob and tags, so CopyFileAsync receives the content and
        // tag collection along with each file.
        foreach (var file in await _mediaService.GetFilesByIdsAsync(dict.Keys.ToArray(), MediaLoadFlags.WithBlob | MediaLoadFlags.WithTags))
        {
            try
            {
                var destPath = _mediaService.CombinePaths(dict[file.Id].DestPath, file.Name);
                var result = await _mediaService.CopyFileAsync(file, destPath, dupeHandling);

                // Under the other duplicate-handling modes the copy succeeds but can still report
                // a duplicate. Such a copy is listed in DupeFiles and also in Data.
                if (result.IsDuplicate)
                {
                    model.DupeFiles.Add(new DuplicateFileInfo
                    {
                        SourceFile      = result.SourceFile,
                        DestinationFile = result.DestinationFile,
                        UniquePath      = result.UniquePath,
                    });
                }

                // Data is keyed by the id of the new copy, not the source id used by the other
                // operations.
                model.Data[result.DestinationFile.Id] = result.DestinationFile;
            }
            catch (DuplicateMediaFileException ex)
            {
                model.DupeFiles.Add(new DuplicateFileInfo
                {
                    SourceFile      = file,
                    DestinationFile = ex.File,
                    UniquePath      = ex.UniquePath,
                });
            }
            catch (Exception ex)
            {
                model.AddFileError(file, ex);
            }
        }

        return Json(model);
    }

    // ── Archive Download ───────────────────────────────────────────────

    [HttpGet("downloadfiles")]
    public async Task<IActionResult> DownloadFiles(int[] ids)
    {
        var files = await _mediaService.GetFilesByIdsAsync(ids, MediaLoadFlags.AsNoTracking);

        // A single file is streamed as it is, with its own MIME type. Zero or several files go to
        // the archive path, which returns an EmptyResult for zero.
        if (files.Count == 1)
        {
            var file = files[0];
            // The custom "file-name" header gives the client the download name alongside the
            // Content-Disposition set by File().
            Response.Headers.Append("file-name", file.Name);
            var stream = await file.OpenReadAsync();
            return File(stream, file.MimeType, file.Name);
        }

        // Multiple files -> ZIP
        var fileName = CommonHelper.GenerateRandomDigitCode(5) + "-media.zip";
        return await DownloadFilesArchive(files, fileName);
    }

    /// <summary>
    /// Writes the files into a ZIP in a temp file and streams it back. Returns an EmptyResult when
    /// the input is null or empty.
    /// </summary>
    private async Task<IActionResult> DownloadFilesArchive(IEnumerable<Smartstore.Core.Content.Media.MediaFileInfo> files, string fileDownloadName)
    {
        if (files == null || !files.Any())
            return new EmptyResult();

        // ZIP entries are named by file name only, so only the first file of each name is kept.
        // For example, two "logo.png" files from different folders yield one entry.
        files = files
            .GroupBy(x => x.Name)
            .Select(g => g.First());

        // A random file name in the tenant temp directory keeps concurrent downloads from sharing
        // a path.
        var tempPath = Path.Combine(Services.ApplicationContext.GetTenantTempDirectory().PhysicalPath, Path.GetRandomFileName() + "-media.zip");

        using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                try
                {
                    // The source is opened before the entry is created, so a file that fails to
                    // open leaves no empty entry behind.
                    using var fileStream = await file.OpenReadAsync();
                    var entry = zip.CreateEntry(file.Name, CompressionLevel.Fastest);

                    var lastWrite = file.LastModified;
                    // ZIP timestamps only cover the years 1980 to 2107, and setting LastWriteTime
                    // outside that range throws ArgumentOutOfRangeException. Out-of-range dates
                    // are therefore replaced with 1980-01-01.
                    if (lastWrite.Year < 1980 || lastWrite.Year > 2107)
                    {
                        lastWrite = new DateTime(1980, 1, 1);
                    }

                    entry.LastWriteTime = lastWrite;

                    using var entryStream = entry.Open();
                    await fileStream.CopyToAsync(entryStream);
                }
                catch
                {
                    // Ignore missing individual files
                }
            }
        }
        // By this point the using block has disposed the archive, which finishes writing the ZIP.
        // DeleteOnClose then removes the temp file once the response stream is closed.
        Response.Headers.Append("file-name", fileDownloadName);
        var fileStreamResult = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        return File(fileStreamResult, "application/zip", fileDownloadName);
    }

    [HttpGet("editfile")]
    public async Task<IActionResult> EditFile(int id)
    {
        // When the file is not found, the model is still built with empty values and per-language
        // entries, so the client gets a blank form rather than an error.
        var file = (await _mediaService.GetFileByIdAsync(id, MediaLoadFlags.WithBlob | MediaLoadFlags.WithTags))?.File;
        var model = new FileModel
        {
            Title   = file?.Title,
            Alt     = file?.Alt,
            Comment = file?.AdminComment,
            Locales = []
        };

        if (file != null)
        {
            model.SelectedTags = file.Tags.Select(x => x.Name).ToList();
            model.Tags = file.Tags.Select(x => new FileTagModel { Id = x.Id, Name = x.Name }).ToList();
        }
        else
        {
            model.SelectedTags = new List<string>();
            model.Tags = new List<FileTagModel>();
        }

        var languages = _languageService.GetAllLanguages(true);
        foreach (var language in languages)
        {
            // One entry per language, each with its flag image URL and the title and alt stored
            // for that language.
            model.Locales.Add(new FileLocalizedModel
            {
                LanguageId   = language.Id,
                LanguageName = language.GetLocalized(x => x.Name, false),
                FlagUrl      = Url.Content("/images/flags/" + language.FlagImageFileName),
                Title        = file?.GetLocalized(x => x.Title, language.Id, false, false, false),
                Alt          = file?.GetLocalized(x => x.Alt, language.Id, false, false, false),
            });
        }

        return Json(new { file = model });
    }

    [HttpPost("savefile")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> SaveFile(FileModel model)
    {
        var msg = string.Empty;
        var success = false;

        try
        {
            // Every file in Ids receives the same title, alt, comment, tags and localized values,
            // so this works as a bulk edit.
            if (model?.Ids != null && model.Ids.Any())
            {
                var files = await _mediaService.GetFilesByIdsAsync(model.Ids, MediaLoadFlags.WithTags);
                // Tag names are trimmed, blanks are dropped and case-insensitive duplicates are
                // merged. For example, [" Sale", "sale", ""] becomes one name, "Sale".
                var selectedTagNames = (model.SelectedTags ?? new List<string>())
                    .Select(x => x.TrimSafe())
                    .Where(x => x.HasValue())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var hasSelectedTags = selectedTagNames.Count > 0;
                var existingTags = new Dictionary<string, Smartstore.Core.Content.Media.MediaTag>(StringComparer.OrdinalIgnoreCase);

                if (hasSelectedTags)
                {
                    // Tags that do not exist yet are created and saved before being assigned, so
                    // that they have ids for the Id comparison further down. Existing tags are
                    // found whatever their case, so "sale" reuses the stored "Sale".
                    var lowerNames = selectedTagNames.Select(x => x.ToLowerInvariant()).ToList();
                    // Both sides are lowercased so the database lookup matches regardless of case.
                    var tags = await _db.MediaTags
                        .Where(x => lowerNames.Contains(x.Name.ToLower()))
                        .ToListAsync();

                    existingTags = tags.ToDictionarySafe(x => x.Name, StringComparer.OrdinalIgnoreCase);

                    var newTags = selectedTagNames
                        .Where(x => !existingTags.ContainsKey(x))
                        .Select(x => new Smartstore.Core.Content.Media.MediaTag { Name = x })
                        .ToList();

                    if (newTags.Count > 0)
                    {
                        _db.MediaTags.AddRange(newTags);
                        // Saved at once so the new tags get their ids before they are assigned
                        // below.
                        await _db.SaveChangesAsync();

                        foreach (var t in newTags)
                        {
                            existingTags[t.Name] = t;
                        }
                    }
                }

                foreach (var file in files.Select(x => x.File))
                {
                    // These fields are overwritten on every file, including with null when the
                    // model leaves them empty.
                    file.Title = model.Title;
                    file.Alt = model.Alt;
                    file.AdminComment = model.Comment;

                    // Overwrite existing tags because a user can remove them in the client.
                    if (hasSelectedTags)
                    {
                        var selectedTags = file.Tags;

                        // The set compares case-insensitively, so a stored "Sale" survives when
                        // "sale" is selected. ToList takes a copy before the collection is
                        // changed.
                        foreach (var oldTag in selectedTags.Where(x => !selectedTagNames.Contains(x.Name)).ToList())
                        {
                            selectedTags.Remove(oldTag);
                        }

                        foreach (var selectedTagName in selectedTagNames)
                        {
                            if (!existingTags.TryGetValue(selectedTagName, out var tag))
                            {
                                continue;
                            }

                            // Matching by Id keeps a tag from being added twice when it is already
                            // on the file.
                            if (!selectedTags.Any(x => x.Id == tag.Id))
                            {
                                selectedTags.Add(tag);
                            }
                        }
                    }
                    else
                    {
                        // An empty selection removes all tags from the file.
                        file.Tags.Clear();
                    }

                    if (model.Locales != null)
                    {
                        foreach (var loc in model.Locales)
                        {
                            await _localizedEntityService.ApplyLocalizedValueAsync(file, x => x.Title, loc.Title, loc.LanguageId);
                            await _localizedEntityService.ApplyLocalizedValueAsync(file, x => x.Alt, loc.Alt, loc.LanguageId);
                        }
                    }
                }

                // One SaveChangesAsync persists the field and tag changes for all files together.
                await _db.SaveChangesAsync();
                success = true;
                // A single file is named in the message. For several files, only the count is
                // reported.
                msg = files.Count == 1
                    ? T("Plugins.QUALARA.EasyCreator.MM.FileSaved", files[0].Name)
                    : T("Plugins.QUALARA.EasyCreator.MM.FilesSaved", files.Count);
            }
            else
            {
                msg = "Missing file ID(s).";
            }
        }
        catch (Exception ex)
        {
            msg = ex.Message;
        }

        return Json(new { success, message = msg });
    }

    // ── Convert to WebP ──────────────────────────────────────────────

    [HttpPost("converttowebp")]
    [Permission(Permissions.Media.Update)]
    public async Task<IActionResult> ConvertToWebp(int[] ids)
    {
        var model = new MediaOperationResultModel { Operation = "convertToWebp" };

        // An empty request reports zero conversions without loading anything.
        if (ids == null || ids.Length == 0)
        {
            model.Data["converted"] = 0;
            return Json(model);
        }

        var files = await _mediaService.GetFilesByIdsAsync(ids);
        var webpFormat = _imageFactory.FindFormatByExtension("webp");
        // Without a WebP format, the request stops with an error before any file is touched.
        if (webpFormat == null)
        {
            model.Exception = new InvalidOperationException("WebP encoder not available.");
            return Json(model);
        }

        int converted = 0;
        foreach (var file in files)
        {
            try
            {
                // Only convert actual images (skip videos, audio, documents, etc.)
                if (file.MediaType != MediaType.Image.Name)
                    continue;

                if (file.Extension.EqualsNoCase("webp"))
                    continue; // already WebP

                // Load with ImageFactory and save as WebP
                using var inStream = await file.OpenReadAsync();
                using var image = await _imageFactory.LoadAsync(inStream);

                // The encoded image is buffered in memory, and its position is reset so
                // SaveFileAsync reads it from the start.
                var outStream = new MemoryStream();
                image.Format = webpFormat;
                await image.SaveAsync(outStream);
                outStream.Position = 0;

                // Build the new file name (same name, .webp extension)
                var newFileName = Path.GetFileNameWithoutExtension(file.Name) + ".webp";
                var newPath = _mediaService.CombinePaths(file.Directory, newFileName);

                // With Rename handling, an existing file of that name leads to a different name
                // for the new file. The source file is left in place and the WebP is added beside
                // it.
                var result = await _mediaService.SaveFileAsync(newPath, outStream, false, DuplicateFileHandling.Rename);
                model.Data[file.Id] = result;
                converted++;
            }
            catch (Exception ex)
            {
                model.AddFileError(file, ex);
            }
        }

        // The total is stored under a string key alongside the per-file entries keyed by source
        // id.
        model.Data["converted"] = converted;
        return Json(model);
    }

    // ── Tags & Service ─────────────────────────────────────────────────

    [HttpGet("tags")]
    public async Task<IActionResult> Tags(string selectedIds = null)
    {
        // The comma-separated selected ids are parsed so each returned tag can be flagged as
        // selected.
        var arrSelected = selectedIds.ToIntArray();
        var tags = await _db.MediaTags
            .AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => new { id = x.Id, text = x.Name, selected = arrSelected.Contains(x.Id) })
            .ToListAsync();

        return Json(tags);
    }

    [HttpPost("extensions")]
    public async Task<IActionResult> Extensions()
    {
        // Returns each distinct non-empty extension across all media files, sorted.
        var extensions = await _db.MediaFiles
            .AsNoTracking()
            .Select(x => x.Extension)
            .Distinct()
            .Where(x => x != null && x != "")
            .OrderBy(x => x)
            .ToListAsync();

        return Json(extensions);
    }

    // ── Metadata ───────────────────────────────────────────────────────

    [HttpGet("metadata")]
    public IActionResult Metadata(int id)
    {
        // Returns the same shape for any id: the id with empty Metadata and Tracks arrays.
        return Json(new
        {
            file = new { id, Metadata = Array.Empty<object>(), Tracks = Array.Empty<object>() }
        });
    }

    // ── Tracks ─────────────────────────────────────────────────────────

    [HttpGet("tracks")]
    public IActionResult Tracks(int id)
    {
        return Json(new { file = new { id, Tracks = Array.Empty<object>() } });
    }

    [HttpPost("detecttracks")]
    public IActionResult DetectTracks(string album)
    {
        // Answers validate = true for any album.
        return Json(new { validate = true });
    }

    // ── Helpers ────────────────────────────────────────────────────────

    private FolderModel ConvertFolder(Smartstore.Collections.TreeNode<MediaFolderNode> node, FileCountResult counts = null)
    {
        // Builds the JSON tree recursively from the folder node, passing the same counts down to
        // every child.
        var entity = node.Value;

        var numFiles = entity.FilesCount;
        // A count from the query, when one exists for this folder, replaces the folder's stored
        // FilesCount.
        if (counts?.Folders != null && counts.Folders.TryGetValue(entity.Id, out var n))
        {
            numFiles = n;
        }

        var model = new FolderModel
        {
            Id            = entity.Id,
            Name          = entity.Name,
            Path          = entity.Path,
            ParentId      = entity.ParentId,
            IsAlbum       = entity.IsAlbum,
            AlbumName     = entity.AlbumName,
            Color         = entity.Color,
            OverlayIcon   = entity.OverlayIcon,
            OverlayColor  = entity.OverlayColor,
            CanDetectTracks = entity.CanDetectTracks,
            Depth         = node.Depth,
            NumFiles      = numFiles,
        };

        // A node without children gets an empty list, so callers such as Folders can read
        // Children.Count safely.
        model.Children = node.Children?.Select(ch => ConvertFolder(ch, counts)).ToList()
            ?? new List<FolderModel>();

        return model;
    }
}
