// Stand-in for the host platform (Smartstore): media registration, the albums, the /media/{id}/{name} endpoint and the admin upload endpoint.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Data;
using Smartstore.Engine;
using Smartstore.Imaging;

namespace Smartstore.Core.Content.Media
{
    public static class StandInMedia
    {
        /// <summary>The root folders every shop has.</summary>
        public static readonly string[] Albums = { "file", "catalog", "content" };

        public static void Add(IServiceCollection services)
        {
            services.TryAddSingleton(sp => new MediaStorage(sp.GetRequiredService<IApplicationContext>()));
            services.TryAddScoped<IFolderService, FolderService>();
            services.TryAddScoped<IMediaService, MediaService>();
            services.TryAddSingleton<IImageFactory, SkiaImageFactory>();
        }

        /// <summary>
        /// GET /media/{id}/{name}[?size=N] serves the blob (an image with size &gt; 0 is scaled down to fit N px).
        /// POST /admin/media/upload (admin only; form: files, path = folder (default "file"), isTransient, duplicateFileHandling)
        /// saves the uploaded files and answers their MediaFileInfo list as JSON.
        /// </summary>
        public static void Use(WebApplication app)
        {
            using (var scope = app.Services.CreateScope())
            {
                try
                {
                    EnsureAlbumsAsync(scope.ServiceProvider.GetRequiredService<SmartDbContext>()).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    app.Logger.LogWarning(ex, "Media albums could not be created.");
                }
            }

            app.MapGet("/media/{id:int}/{**name}", ServeAsync);
            app.MapPost("/admin/media/upload", UploadAsync).DisableAntiforgery();
        }

        public static async Task EnsureAlbumsAsync(SmartDbContext db)
        {
            var existing = await db.MediaFolders.Where(x => x.ParentId == null).Select(x => x.Name).ToListAsync();
            // Only these three root albums are created here, while the real platform registers
            // further system albums, for downloads and messages among them.
            var missing = Albums.Where(a => !existing.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList();
            if (missing.Count == 0)
                return;
            db.MediaFolders.AddRange(missing.Select(a => new MediaFolder { Name = a }));
            await db.SaveChangesAsync();
        }

        private static async Task<IResult> ServeAsync(int id, int? size, SmartDbContext db, MediaStorage storage, IImageFactory imageFactory)
        {
            var file = await db.MediaFiles.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            if (file == null || !storage.Exists(id))
                return Results.NotFound();

            var path = storage.GetBlobPath(id);
            var lastModified = new DateTimeOffset(DateTime.SpecifyKind(file.UpdatedOnUtc, DateTimeKind.Utc));

            if (size > 0 && file.MediaType == MediaType.Image.Name && file.Extension != "svg" && file.Extension != "gif"
                && (file.Width == null || file.Width > size || file.Height > size))
            {
                var format = imageFactory.FindFormatByExtension(file.Extension) ?? imageFactory.FindFormatByExtension("png");
                var thumbPath = storage.GetThumbPath(id, size.Value, format.DefaultExtension);
                try
                {
                    if (!File.Exists(thumbPath) || File.GetLastWriteTimeUtc(thumbPath) < File.GetLastWriteTimeUtc(path))
                    {
                        await using var input = File.OpenRead(path);
                        using var image = await imageFactory.LoadAsync(input);
                        image.Resize(size.Value);
                        image.Format = format;
                        await using var output = File.Create(thumbPath);
                        await image.SaveAsync(output);
                    }
                    return Results.File(thumbPath, format.DefaultMimeType, lastModified: lastModified);
                }
                catch (InvalidOperationException)
                {
                    // Not decodable: serve the original.
                }
            }

            return Results.File(path, file.MimeType ?? "application/octet-stream", lastModified: lastModified, enableRangeProcessing: true);
        }

        private static async Task<IResult> UploadAsync(HttpContext context, IMediaService mediaService, MediaSettings mediaSettings)
        {
            // The real Smartstore upload action is guarded by the media upload permission; this
            // stub only checks whether the user is in the Administrators role.
            if (!context.User.IsInRole("Administrators"))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!context.Request.HasFormContentType)
                return Results.BadRequest("Multipart form expected.");

            var form = await context.Request.ReadFormAsync();
            var folder = form["path"].ToString();
            folder = string.IsNullOrWhiteSpace(folder) ? "file" : folder;
            var isTransient = bool.TryParse(form["isTransient"], out var t) && t;
            var dupe = Enum.TryParse<DuplicateFileHandling>(form["duplicateFileHandling"], true, out var d) ? d : DuplicateFileHandling.Rename;
            var maxBytes = mediaSettings.MaxUploadFileSize * 1024;

            var results = new List<object>();
            foreach (var upload in form.Files)
            {
                try
                {
                    if (maxBytes > 0 && upload.Length > maxBytes)
                        throw new InvalidOperationException($"'{upload.FileName}' is larger than {mediaSettings.MaxUploadFileSize} KB.");

                    await using var stream = upload.OpenReadStream();
                    var file = await mediaService.SaveFileAsync(mediaService.CombinePaths(folder, Path.GetFileName(upload.FileName)), stream, isTransient, dupe);
                    results.Add(new { success = true, file.Id, file.Name, file.Path, url = file.GetUrl(), thumbUrl = file.GetUrl(256, string.Empty), type = file.MediaType, mime = file.MimeType });
                }
                catch (DuplicateMediaFileException ex)
                {
                    results.Add(new { success = false, name = upload.FileName, message = ex.Message, dupe = true, dupeFileId = ex.File?.Id, uniquePath = ex.UniquePath });
                }
                catch (Exception ex)
                {
                    results.Add(new { success = false, name = upload.FileName, message = ex.Message });
                }
            }

            return Results.Json(results);
        }
    }
}
