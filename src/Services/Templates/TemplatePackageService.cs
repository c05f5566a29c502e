/*
 * Packs a layout template into a zip and unpacks such a zip into a new template. Export collects
 * the media ids used by the layout and loads those files. It writes each file to a `media/` entry
 * and writes a manifest.json with the layout and file list, all into a randomly named zip in the
 * tenant temp directory. Import reads the manifest and saves each listed file into the import
 * folder, recording old-to-new ids. It then remaps media references, clears catalog references and
 * stores the result through the template store. The manifest's OldId links the two directions.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services.Layout;
using Microsoft.Extensions.FileProviders;
using Smartstore;
using Smartstore.Core.Content.Media;
using Smartstore.Engine;

namespace QUALARA.EasyCreator.Services.Templates;

/// <summary>
/// ExportAsync fills both properties. The file sits in the tenant temp directory, and this service
/// does not delete it.
/// </summary>
public class TemplatePackage
{
    public string FilePath { get; set; }
    public string DownloadName { get; set; }
}

public class TemplatePackageService : ITemplatePackageService
{
    /// <summary>
    /// Media folder that imported files are saved into. It is created on import if it does not
    /// exist.
    /// </summary>
    private const string ImportFolder = "catalog/easycreator-imports";
    private const string ManifestEntry = "manifest.json";
    /// <summary>
    /// The same options serve writing and reading. Null properties are left out on write, and
    /// property names match regardless of case on read.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    private readonly IMediaService _mediaService;
    private readonly IEasyLayoutTemplateStore _templateStore;
    private readonly IApplicationContext _appContext;
    public TemplatePackageService(IMediaService mediaService, IEasyLayoutTemplateStore templateStore, IApplicationContext appContext)
    { _mediaService = mediaService; _templateStore = templateStore; _appContext = appContext; }

    /// <summary>
    /// The stored LayoutJson goes into the manifest unchanged. The parsed document is used only to
    /// find media ids, so catalog references are cleared on import, not here.
    /// </summary>
    public async Task<TemplatePackage> ExportAsync(EasyLayoutTemplate template, CancellationToken ct = default)
    {
        Guard.NotNull(template, nameof(template));

        var doc = LayoutJsonIo.Parse(template.LayoutJson);
        var mediaIds = TemplateMediaRefs.Collect(doc).ToArray();
        // With no media ids, the media service is not queried. Files it does not return are absent
        // from both the zip and the manifest.
        var files = mediaIds.Length > 0
            ? await _mediaService.GetFilesByIdsAsync(mediaIds, MediaLoadFlags.AsNoTracking)
            : [];

        var manifest = new TemplateManifest
        {
            Version = 1,
            Name = template.Name,
            Description = template.Description,
            HasContent = true,
            LayoutJson = template.LayoutJson,
            Media = new List<TemplateManifestMedia>(),
        };

        // The random file name keeps concurrent exports in the same temp directory apart.
        var tempPath = Path.Combine(((IFileInfo)_appContext.GetTenantTempDirectory()).PhysicalPath,
            Path.GetRandomFileName() + "-ectpl.zip");

        using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                // Prefixing the id keeps entry names unique when two files share a name, for
                // example `media/5__logo.png` and `media/9__logo.png`.
                var entryName = "media/" + file.Id + "__" + SafeName(file.Name);
                // A file that cannot be read is skipped and left out of the manifest, so the
                // import leaves its references unmapped; a cancelled export ends here.
                try
                {
                    using var src = await file.OpenReadAsync();
                    var entry = zip.CreateEntry(entryName, CompressionLevel.Fastest);
                    using var es = entry.Open();
                    await src.CopyToAsync(es, ct);
                }
                catch when (!ct.IsCancellationRequested) { continue; }

                manifest.Media.Add(new TemplateManifestMedia
                {
                    OldId = file.Id,
                    Entry = entryName,
                    Name = file.Name,
                    Mime = file.MimeType,
                    Dir = file.Directory,
                });
            }

            // The manifest is written after the loop, so it lists only files whose content was
            // copied.
            var mEntry = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal);
            using var ms = mEntry.Open();
            var bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, ManifestOpts));
            await ms.WriteAsync(bytes, ct);
        }

        // When the template key has no value, the download name falls back to
        // `ectemplate-export.zip`.
        return new TemplatePackage
        {
            FilePath = tempPath,
            DownloadName = "ectemplate-" + (template.Key.NullEmpty() ?? "export") + ".zip",
        };
    }

    public async Task<EasyLayoutTemplate> ImportAsync(Stream zipStream, CancellationToken ct = default)
    {
        Guard.NotNull(zipStream, nameof(zipStream));

        // leaveOpen: true keeps the caller's stream open after the archive is disposed.
        using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);

        // Only a missing manifest or a manifest without layout stops the import. Problems with
        // individual media entries do not.
        var mEntry = zip.GetEntry(ManifestEntry)
            ?? throw new InvalidOperationException("manifest.json missing in template package.");
        TemplateManifest manifest;
        using (var ms = mEntry.Open())
            manifest = await JsonSerializer.DeserializeAsync<TemplateManifest>(ms, ManifestOpts, ct);

        if (manifest is null || string.IsNullOrWhiteSpace(manifest.LayoutJson))
            throw new InvalidOperationException("Invalid template package (no layout).");

        var map = new Dictionary<int, int>();
        // Each file is buffered in memory before saving. An entry missing from the zip, or one
        // that fails to save, is skipped and its old id stays unmapped, so references to it keep
        // the old id.
        if (manifest.Media is { Count: > 0 })
        {
            await EnsureImportFolderAsync();
            foreach (var m in manifest.Media)
            {
                var entry = zip.GetEntry(m.Entry);
                if (entry is null) continue;
                try
                {
                    // Files are saved by name into the import folder. A name clash is resolved by
                    // DuplicateFileHandling.Rename, and an empty name becomes `file-<OldId>`.
                    var destPath = _mediaService.CombinePaths(ImportFolder, SafeName(m.Name.NullEmpty() ?? "file-" + m.OldId));
                    using var ms = entry.Open();
                    using var buffer = new MemoryStream();
                    await ms.CopyToAsync(buffer, ct);
                    buffer.Position = 0;
                    var saved = await _mediaService.SaveFileAsync(destPath, buffer, false, DuplicateFileHandling.Rename);
                    // Entries with an OldId of zero or less are still saved, but they add no map
                    // entry.
                    if (saved is not null && m.OldId > 0)
                        map[m.OldId] = saved.Id;
                }
                catch { }
            }
        }

        var doc = LayoutJsonIo.Parse(manifest.LayoutJson);
        // Remap runs on the parsed document before it is serialized. With an empty map it leaves
        // the document unchanged.
        TemplateMediaRefs.Remap(doc, map);
        // Entity ids (category / manufacturer / topic / manual products) are store-specific:
        // clear them on the way in so applying a package from another store can never leak
        // foreign ids. Media refs were already remapped to this store above.
        TemplateCatalogRefs.Clear(doc);
        var json = LayoutJsonIo.Serialize(doc);

        var name = manifest.Name.NullEmpty() ?? "Import";
        // A manifest without a name saves the template as "Import".
        return await _templateStore.SaveAsync(name, manifest.Description, json, hasContent: true, ct: ct);
    }

    /// <summary>
    /// Any exception from creating the folder is swallowed, so the import continues, and each file
    /// save then fails or succeeds within its own catch.
    /// </summary>
    private async Task EnsureImportFolderAsync()
    {
        if (!_mediaService.FolderExists(ImportFolder))
        {
            try { await _mediaService.CreateFolderAsync(ImportFolder); } catch { }
        }
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name on the current platform with '_',
    /// and blank names become "file". Example: `a/b.png` becomes `a_b.png`, since '/' is invalid on
    /// every platform.
    /// </summary>
    private static string SafeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "file";
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    /// <summary>
    /// Serialized as manifest.json. LayoutJson carries the layout as a JSON string nested inside
    /// the manifest's JSON.
    /// </summary>
    public class TemplateManifest
    {
        public int Version { get; set; } = 1;
        public string Name { get; set; }
        public string Description { get; set; }
        public bool HasContent { get; set; }
        public string LayoutJson { get; set; }
        public List<TemplateManifestMedia> Media { get; set; }
    }

    /// <summary>
    /// OldId is the file's id in the exporting store, and Entry is the zip path of its content.
    /// </summary>
    public class TemplateManifestMedia
    {
        public int OldId { get; set; }
        public string Entry { get; set; }
        public string Name { get; set; }
        public string Mime { get; set; }
        public string Dir { get; set; }
    }
}
