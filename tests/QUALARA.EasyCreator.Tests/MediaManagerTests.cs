/*
 * Exercises the media manager endpoints under the crseasycreator admin route as a signed-in admin.
 * Covered are the licence and feature gate, the folder tree and file listing, folder and file
 * operations with their duplicate handling, downloads, metadata editing, WebP conversion, and the
 * browse button on the platform's file uploader page. The Media helper owns one factory and one
 * client per test. Files enter through the platform's upload endpoint; every other call is a form
 * post or GET whose JSON answer is parsed with Newtonsoft. Listings go through FilesAsync, which
 * keeps only paths under file/, so other media in the database does not disturb the counts.
 */
using System.IO.Compression;
using System.Net;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace QUALARA.EasyCreator.Tests;

/// <summary>Media manager (browse, folders, files, download, edit, WebP), browse button and editor media, behind the licence gate.</summary>
public class MediaManagerTests
{
    private const string Base = "/admin/crseasycreator/media/";

    /// <summary>
    /// Draws a solid bitmap of the given size and encodes it as PNG, so tests can tell files apart
    /// by width and height, e.g. 6×4 against 2×2.
    /// </summary>
    private static byte[] Png(int width = 6, int height = 4)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.CornflowerBlue);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>
    /// UTF-8 bytes of a short text, used wherever a non-image file is needed.
    /// </summary>
    private static readonly byte[] Text = "plain text"u8.ToArray();

    /// <summary>A licensed composition with a signed-in admin, and the calls the media manager page makes.</summary>
    private sealed class Media : IDisposable
    {
        /// <summary>
        /// Private init lets only StartAsync set both properties. null! silences the nullable
        /// warning until it does.
        /// </summary>
        public StandInFactory Factory { get; private init; } = null!;
        public HttpClient Client { get; private init; } = null!;

        public static async Task<Media> StartAsync(StandInFactory? factory = null)
        {
            // Without an argument a licensed factory is made. Tests for the unlicensed case or a
            // switched-off feature pass their own factory.
            factory ??= new StandInFactory().WithLicense();
            return new Media { Factory = factory, Client = await factory.CreateAdminClientAsync() };
        }

        /// <summary>Uploads through the stand-in's upload endpoint; answers the saved file's id.</summary>
        public async Task<int> UploadAsync(string folder, string name, byte[] data, string dupe = "Rename")
        {
            // One file under the field name files, the target folder as path, and the duplicate
            // handling as text, e.g. Rename.
            using var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(data), "files", name },
                { new StringContent(folder), "path" },
                { new StringContent("false"), "isTransient" },
                { new StringContent(dupe), "duplicateFileHandling" },
            };
            var response = await Client.PostAsync("/admin/media/upload", form);
            // The endpoint answers a JSON array with one entry per uploaded file. Only one file is
            // sent, so entry 0 is it.
            var result = JArray.Parse(await response.Content.ReadAsStringAsync())[0];
            Assert.True((bool)result["success"]!, result.ToString());
            return (int)result["id"]!;
        }

        public async Task<JToken> PostAsync(string action, params (string Key, object Value)[] form)
        {
            // Values are converted with the invariant culture, so numbers post the same on any
            // machine and booleans post as True or False.
            var content = new FormUrlEncodedContent(form.Select(x => new KeyValuePair<string, string>(x.Key, Convert.ToString(x.Value, System.Globalization.CultureInfo.InvariantCulture)!)));
            var response = await Client.PostAsync(Base + action, content);
            // Any non-OK status fails the test before the body is parsed.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        public async Task<JToken> GetJsonAsync(string action)
            => JToken.Parse(await Client.GetStringAsync(Base + action));

        /// <summary>The files of the "file" album and below (the stand-in seeds catalog pictures of its own).</summary>
        public async Task<List<JToken>> FilesAsync(params (string Key, object Value)[] form)
            => (await PostAsync("files", form))["items"]!.Where(x => ((string)x["path"]!).StartsWith("file/")).ToList();

        public async Task<int> CreateFolderAsync(string parent, string name)
            => (int)((JObject)(await PostAsync("createfolder", ("path", parent), ("name", name)))["data"]!).Properties().First().Value["id"]!;

        public void Dispose()
        {
            // The client is disposed first, then the factory that created it.
            Client.Dispose();
            Factory.Dispose();
        }
    }

    private static JToken Folder(JToken root, string path)
        => root.SelectTokens("$..children[*]").First(x => (string?)x["path"] == path);

    // ── Gate ──────────────────────────────────────────────────────────

    [Fact]
    public async Task Without_a_licence_the_media_manager_shows_the_plugin_inactive_page()
    {
        // This factory has no WithLicense call, so the gate is closed.
        using var media = await Media.StartAsync(new StandInFactory());

        var html = await media.Client.GetStringAsync(Base + "index");
        // Even a JSON action such as folders answers with the inactive page instead of data.
        var folders = await media.Client.PostAsync(Base + "folders", new FormUrlEncodedContent([]));

        Assert.Contains("EasyCreator is inactive", html);
        Assert.DoesNotContain("The media manager is switched off", html);
        Assert.DoesNotContain("id=\"mm-tree\"", html);
        Assert.Contains("id=\"ec-inactive-title\"", await folders.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("index", false)]
    [InlineData("index?pickMode=true", true)]
    public async Task With_the_media_manager_switched_off_only_a_picker_opens(string url, bool opens)
    {
        var factory = new StandInFactory().WithLicense();
        // Settings entries with this key turn a module setting to the given value at start. Here
        // the media manager feature is switched off.
        factory.Settings["StandIn:Settings:EasyCreatorSettings.FeatureMediaManager"] = "False";
        using var media = await Media.StartAsync(factory);

        var html = await media.Client.GetStringAsync(Base + url);

        // Only pick mode still opens the tree. The plain page shows the switched-off notice
        // instead.
        Assert.Equal(opens, html.Contains("id=\"mm-tree\""));
        Assert.Equal(!opens, html.Contains("The media manager is switched off"));
    }

    // ── Open and browse ───────────────────────────────────────────────

    [Fact]
    public async Task Opens_the_page_and_lists_files_paged_searched_and_filtered_by_type()
    {
        using var media = await Media.StartAsync();
        // Extensions read before any upload. txt appears only once notes.txt exists.
        var seeded = await media.PostAsync("extensions");
        await media.UploadAsync("file", "red.png", Png());
        await media.UploadAsync("file", "blue.png", Png());
        await media.UploadAsync("file", "notes.txt", Text);
        var fileFolder = (int)Folder(await media.PostAsync("folders"), "file")["id"]!;

        var html = await media.Client.GetStringAsync(Base + "index?pickMode=true&typeFilter=image");
        // Three files, two per page. Page 0 holds two and reports a next page; page 1 holds only
        // notes.txt, the last one uploaded.
        var page0 = await media.PostAsync("files", ("folderId", fileFolder), ("PageSize", 2), ("PageIndex", 0));
        var page1 = await media.PostAsync("files", ("folderId", fileFolder), ("PageSize", 2), ("PageIndex", 1));
        // Term matches part of a name, so blu finds blue.png only.
        var search = await media.FilesAsync(("Term", "blu"));
        // MediaTypes image drops notes.txt and leaves the two PNGs.
        var images = await media.FilesAsync(("folderId", fileFolder), ("MediaTypes", "image"));
        var extensions = await media.PostAsync("extensions");

        Assert.Contains("id=\"mm-tree\"", html);
        Assert.Contains("\"PickMode\":true", html);
        Assert.Contains("'ec-media-picked'", html);
        Assert.DoesNotContain("Plugins.QUALARA.EasyCreator.", html);
        Assert.Equal(3, (int)page0["TotalCount"]!);
        Assert.True((bool)page0["HasNextPage"]!);
        Assert.Equal(2, page0["items"]!.Count());
        Assert.False((bool)page1["HasNextPage"]!);
        Assert.Equal("notes.txt", (string?)page1["items"]![0]!["name"]);
        Assert.Equal(["blue.png"], search.Select(x => (string)x["name"]!));
        Assert.Equal(2, images.Count);
        Assert.DoesNotContain("txt", seeded.Select(x => (string)x!));
        Assert.Contains("txt", extensions.Select(x => (string)x!));
    }

    [Fact]
    public async Task The_tree_leads_with_all_files_and_trash_and_counts_follow_the_filter()
    {
        using var media = await Media.StartAsync();
        // Baseline before any upload, because other media already exists.
        var seeded = (int)(await media.PostAsync("countfiles"))["total"]!;
        var sub = await media.CreateFolderAsync("file", "sub");
        await media.UploadAsync("file", "a.png", Png());
        await media.UploadAsync("file/sub", "b.png", Png());
        var trashed = await media.UploadAsync("file/sub", "c.txt", Text);
        // c.txt is trashed, so All files should count the baseline plus 2 and the trash should
        // count 1.
        await media.PostAsync("deletefiles", ("ids", trashed));

        var root = await media.PostAsync("folders");
        // With MediaTypes text the total drops to 0, because the only text file is in the trash;
        // the trash count stays 1.
        var counts = await media.PostAsync("countfiles", ("MediaTypes", "text"));
        var children = root["children"]!;

        Assert.Equal(-500, (int)children[0]!["id"]!);
        Assert.Equal("All files", (string?)children[0]!["name"]);
        Assert.Equal("?total", (string?)children[0]!["path"]);
        Assert.Equal(seeded + 2, (int)children[0]!["numFiles"]!);
        Assert.Equal(-400, (int)children[1]!["id"]!);
        Assert.Equal("?trash", (string?)children[1]!["path"]);
        Assert.Equal(1, (int)children[1]!["numFiles"]!);
        // The first real folder after All files and the trash starts a new group.
        Assert.True((bool)children[2]!["beginGroup"]!);
        Assert.Equal(1, (int)Folder(root, "file/sub")["numFiles"]!);
        Assert.Equal(0, (int)counts["total"]!);
        Assert.Equal(1, (int)counts["trash"]!);
        Assert.Equal(["catalog", "content", "file"], children.Skip(2).Select(x => (string)x["name"]!));
        Assert.Equal(sub, (int)Folder(root, "file/sub")["id"]!);
    }

    // ── Folders ───────────────────────────────────────────────────────

    [Fact]
    public async Task Creates_renames_moves_copies_and_deletes_folders()
    {
        using var media = await Media.StartAsync();
        await media.CreateFolderAsync("file", "target");
        await media.CreateFolderAsync("file", "old");
        await media.UploadAsync("file/old", "a.png", Png());

        // Each step uses the path the previous one produced: old becomes new, then target/new,
        // then a copy at content/copy.
        var renamed = await media.PostAsync("renamefolder", ("path", "file/old"), ("newName", "new"));
        var moved = await media.PostAsync("movefolder", ("path", "file/new"), ("destPath", "file/target/new"));
        // copyfolder takes dupeEntryHandling, while file moves and copies take dupeHandling.
        var copied = await media.PostAsync("copyfolder", ("path", "file/target/new"), ("destPath", "content/copy"), ("dupeEntryHandling", "Skip"));
        // Deleting target removes it and its child new, two folder ids, and with Delete also a.png
        // inside them.
        var deleted = await media.PostAsync("deletefolder", ("path", "file/target"), ("fileHandling", "Delete"));
        var root = await media.PostAsync("folders");

        foreach (var result in new[] { renamed, moved, copied, deleted })
            Assert.True((bool)result["success"]!, result.ToString());
        Assert.Equal("file/new", (string?)renamed["data"]!.First!.First!["path"]);
        Assert.Equal("file/target/new", (string?)moved["data"]!.First!.First!["path"]);
        Assert.Equal(2, deleted["data"]!["deletedFolderIds"]!.Count());
        Assert.Equal(["a.png"], deleted["data"]!["deletedFileNames"]!.Select(x => (string)x!));
        // No folder below file/ remains, since target and everything under it is gone.
        Assert.Empty(root.SelectTokens("$..children[*]").Where(x => ((string?)x["path"])!.StartsWith("file/")));
        // The copy under content still holds a.png after its source was deleted.
        Assert.Equal(1, (int)Folder(root, "content/copy")["numFiles"]!);
    }

    /// <summary>
    /// Both folders hold a.png: the source copy is 6 px wide, the existing one 2 px. Skip keeps the
    /// existing file (width 2) and reports one dupe. Rename copies into a new folder src-1 (width
    /// 6). Overwrite replaces the file in place (width 6). Rename and Overwrite report no dupes.
    /// </summary>
    [Theory]
    [InlineData("Skip", "file/dest/src", 1, 2)]
    [InlineData("Rename", "file/dest/src-1", 0, 6)]
    [InlineData("Overwrite", "file/dest/src", 0, 6)]
    public async Task Copying_a_folder_onto_an_existing_one_follows_the_duplicate_handling(string handling, string copyPath, int dupes, int width)
    {
        using var media = await Media.StartAsync();
        await media.CreateFolderAsync("file", "src");
        await media.CreateFolderAsync("file/dest", "src");
        await media.UploadAsync("file/src", "a.png", Png(6, 4));
        await media.UploadAsync("file/dest/src", "a.png", Png(2, 2));

        var result = await media.PostAsync("copyfolder", ("path", "file/src"), ("destPath", "file/dest"), ("dupeEntryHandling", handling));
        // The copy's folder is found by the expected path, then its single file is read.
        var copy = (await media.FilesAsync(("folderId", (int)Folder(await media.PostAsync("folders"), copyPath)["id"]!))).Single();

        Assert.True((bool)result["success"]!, result.ToString());
        Assert.Equal(copyPath, (string?)result["data"]!.First!.First!["path"]);
        Assert.Equal(dupes, result["dupes"]!.Count());
        Assert.Equal(("a.png", width), ((string)copy["name"]!, (int)copy["width"]!));
    }

    // ── Files ─────────────────────────────────────────────────────────

    [Fact]
    public async Task Renames_replaces_moves_copies_trashes_restores_and_deletes_files()
    {
        using var media = await Media.StartAsync();
        var dest = await media.CreateFolderAsync("file", "dest");
        var id = await media.UploadAsync("file", "a.png", Png());
        var other = await media.UploadAsync("file", "b.txt", Text);

        var renamed = await media.PostAsync("renamefile", ("id", id), ("newName", "renamed.png"));
        // replacefile takes a multipart form with the file id and new content, here a 20×10 PNG,
        // so the reported width changes to 20.
        using var replacement = new MultipartFormDataContent { { new StringContent(id.ToString()), "id" }, { new ByteArrayContent(Png(20, 10)), "file", "new.png" } };
        var replaced = JToken.Parse(await (await media.Client.PostAsync(Base + "replacefile", replacement)).Content.ReadAsStringAsync());
        // Indexed names such as files[0].FileId and files[0].DestPath bind to a list of move
        // requests.
        var moved = await media.PostAsync("movefiles", ("files[0].FileId", id), ("files[0].DestPath", "file/dest"));
        var copied = await media.PostAsync("copyfiles", ("files[0].FileId", id), ("files[0].DestPath", "file"));
        // copyfiles answers data keyed by the new file's id, so the single property name is that
        // id.
        var copyId = int.Parse(((JObject)copied["data"]!).Properties().Single().Name);
        // Without permanent, both files go to the trash.
        var trashed = await media.PostAsync("deletefiles", ("ids", id), ("ids", other));
        var inTrash = await media.FilesAsync(("Deleted", true));
        var restored = await media.PostAsync("restorefiles", ("ids", id));
        // permanent true deletes the copy at once instead of trashing it.
        var purged = await media.PostAsync("deletefiles", ("ids", copyId), ("permanent", true));
        // Only b.txt is left in the trash, since a.png was restored, so emptytrash answers that
        // one id.
        var emptied = await media.PostAsync("emptytrash");
        var left = await media.FilesAsync();

        foreach (var result in new[] { renamed, replaced, moved, copied, trashed, restored, purged, emptied })
            Assert.True((bool)result["success"]!, result.ToString());
        Assert.Equal("file/renamed.png", (string?)renamed["data"]![id.ToString()]!["path"]);
        Assert.Equal(20, (int)replaced["data"]![id.ToString()]!["width"]!);
        Assert.Equal("file/dest/renamed.png", (string?)moved["data"]![id.ToString()]!["path"]);
        Assert.Equal("file/renamed.png", (string?)copied["data"]![copyId.ToString()]!["path"]);
        Assert.Equal(2, inTrash.Count);
        Assert.Equal(["renamed.png"], restored["data"]!["filesRestored"]!.Select(x => (string)x!));
        Assert.Equal([other], ((JObject)emptied["data"]!).Properties().Select(x => int.Parse(x.Name)));
        Assert.Equal([id], left.Select(x => (int)x["id"]!));
        Assert.Equal(dest, (int)left[0]!["folderId"]!);
        // The stored blob path uses the id padded to seven digits, e.g. id 42 gives
        // Media/Storage/0000042.bin. b.txt's blob must be gone after the trash is emptied.
        Assert.False(File.Exists(Path.Combine(media.Factory.AppData, "Media", "Storage", other.ToString("0000000") + ".bin")));
    }

    /// <summary>
    /// x.png exists in both places. ThrowError reports one dupe and changes nothing. A move with
    /// Rename lands as x-1.png with no dupe reported. A copy with Rename reports one dupe with
    /// uniquePath x-1.png and still creates x-1.png.
    /// </summary>
    [Theory]
    [InlineData("movefiles", "ThrowError", 1, null)]
    [InlineData("movefiles", "Rename", 0, "x-1.png")]
    [InlineData("copyfiles", "ThrowError", 1, null)]
    [InlineData("copyfiles", "Rename", 1, "x-1.png")]
    public async Task Moving_or_copying_onto_a_taken_name_follows_the_duplicate_handling(string action, string handling, int dupes, string? resultName)
    {
        using var media = await Media.StartAsync();
        await media.CreateFolderAsync("file", "sub");
        var id = await media.UploadAsync("file", "x.png", Png());
        var taken = await media.UploadAsync("file/sub", "x.png", Png(2, 2));

        var result = await media.PostAsync(action, ("files[0].FileId", id), ("files[0].DestPath", "file/sub"), ("dupeHandling", handling));
        var paths = (await media.FilesAsync()).Select(x => (string)x["path"]!).Order().ToList();

        Assert.Equal(dupes, result["dupes"]!.Count());
        if (dupes > 0)
            Assert.Equal("file/sub/x-1.png", (string?)result["dupes"]![0]!["uniquePath"]);
        if (resultName == null)
        {
            // On ThrowError the dupe names the existing file as dest and data stays empty.
            Assert.Equal(taken, (int)result["dupes"]![0]!["dest"]!["id"]!);
            Assert.Empty((JObject)result["data"]!);
            Assert.Equal(["file/sub/x.png", "file/x.png"], paths);
        }
        else
        {
            Assert.Equal(resultName, (string?)((JObject)result["data"]!).Properties().Single().Value["name"]);
            Assert.Contains("file/sub/" + resultName, paths);
            // Only a copy leaves the source file/x.png in place.
            Assert.Equal(action == "copyfiles", paths.Contains("file/x.png"));
        }
    }

    [Fact]
    public async Task A_trashed_file_whose_folder_is_gone_stays_in_the_trash_on_restore()
    {
        using var media = await Media.StartAsync();
        await media.CreateFolderAsync("file", "gone");
        var orphan = await media.UploadAsync("file/gone", "orphan.png", Png());
        var kept = await media.UploadAsync("file", "kept.png", Png());
        await media.PostAsync("deletefiles", ("ids", kept));
        // SoftDelete trashes the folder's files but removes the folder itself, so orphan.png has
        // no folder to return to.
        await media.PostAsync("deletefolder", ("path", "file/gone"), ("fileHandling", "SoftDelete"));

        var result = await media.PostAsync("restorefiles", ("ids", orphan), ("ids", kept));
        var trash = (await media.PostAsync("files", ("Deleted", true)))["items"]!;

        // Restore lists restored and skipped names separately. The skipped file stays in the
        // trash.
        Assert.Equal(["kept.png"], result["data"]!["filesRestored"]!.Select(x => (string)x!));
        Assert.Equal(["orphan.png"], result["data"]!["filesSkipped"]!.Select(x => (string)x!));
        Assert.Equal([orphan], trash.Select(x => (int)x["id"]!));
    }

    // ── Download ──────────────────────────────────────────────────────

    [Fact]
    public async Task Downloads_one_file_as_itself_and_several_files_or_a_folder_as_a_zip()
    {
        using var media = await Media.StartAsync();
        var folder = await media.CreateFolderAsync("file", "pics");
        var png = Png();
        var a = await media.UploadAsync("file/pics", "a.png", png);
        var b = await media.UploadAsync("file/pics", "b.txt", Text);
        await media.UploadAsync("file", "c.txt", Text);

        // A single id answers the file itself; several ids or a folder answer a zip.
        var single = await media.Client.GetAsync(Base + $"downloadfiles?ids={a}");
        var several = await media.Client.GetAsync(Base + $"downloadfiles?ids={a}&ids={b}");
        var zipped = await media.Client.GetAsync(Base + $"downloadfolder?id={folder}&path=file/pics");
        // An unknown id must yield an empty body.
        var none = await media.Client.GetAsync(Base + "downloadfiles?ids=9999");

        Assert.Equal("image/png", single.Content.Headers.ContentType!.MediaType);
        Assert.Equal(png, await single.Content.ReadAsByteArrayAsync());
        Assert.Equal("a.png", single.Headers.GetValues("file-name").Single());
        // Several files get five digits plus -media.zip as the name, e.g. 12345-media.zip. A
        // folder's zip is named after the folder, here pics-media.zip.
        Assert.Matches(@"^\d{5}-media\.zip$", several.Headers.GetValues("file-name").Single());
        Assert.Equal("pics-media.zip", zipped.Headers.GetValues("file-name").Single());
        foreach (var response in new[] { several, zipped })
        {
            using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
            // Only the folder's own files are zipped, so c.txt in the parent is left out.
            Assert.Equal(["a.png", "b.txt"], zip.Entries.Select(x => x.FullName).Order());
            using var entry = new StreamReader(zip.GetEntry("b.txt")!.Open());
            Assert.Equal("plain text", await entry.ReadToEndAsync());
        }
        Assert.Equal(0, (await none.Content.ReadAsByteArrayAsync()).Length);
    }

    // ── Edit file ─────────────────────────────────────────────────────

    [Fact]
    public async Task Edits_title_alt_comment_tags_and_language_values_of_a_file()
    {
        using var media = await Media.StartAsync();
        var id = await media.UploadAsync("file", "a.png", Png());
        var languages = await media.GetJsonAsync($"editfile?id={id}");
        // The second locale entry's language id is used for the language-specific values below.
        var german = (int)languages["file"]!["locales"]![1]!["languageId"]!;

        // The tags " Sale ", "sale" and "new" must end up as two: trimmed, and sale matched
        // regardless of case.
        var saved = await media.PostAsync("savefile", ("Ids", id), ("Title", "T"), ("Alt", "A"), ("Comment", "C"),
            ("SelectedTags", " Sale "), ("SelectedTags", "sale"), ("SelectedTags", "new"),
            ("Locales[0].LanguageId", german), ("Locales[0].Title", "Titel"), ("Locales[0].Alt", "Alternativ"));
        // Existing tags are found whatever the case of the posted names.
        await media.PostAsync("savefile", ("Ids", id), ("Title", "T"), ("Alt", "A"), ("Comment", "C"), ("SelectedTags", "sale"), ("SelectedTags", "NEW"));
        // Read back after the second save, which posted sale and NEW.
        var edit = (await media.GetJsonAsync($"editfile?id={id}"))["file"]!;
        var tags = await media.GetJsonAsync("tags?selectedIds=" + (int)edit["tags"]![0]!["id"]!);
        var locale = edit["locales"]!.First(x => (int)x["languageId"]! == german);

        Assert.True((bool)saved["success"]!);
        Assert.Equal(("T", "A", "C"), ((string?)edit["title"], (string?)edit["alt"], (string?)edit["comment"]));
        // The stored names are Sale and new, though sale and NEW were posted later. The list is
        // sorted case-insensitively only for the comparison.
        Assert.Equal(["new", "Sale"], edit["selectedTags"]!.Select(x => (string)x!).Order(StringComparer.OrdinalIgnoreCase));
        Assert.Equal(("Titel", "Alternativ"), ((string?)locale["title"], (string?)locale["alt"]));
        Assert.StartsWith("/images/flags/", (string?)locale["flagUrl"]);
        // The tags list holds both existing tags, and only the one passed in selectedIds is marked
        // selected.
        Assert.Equal(2, tags.Count());
        Assert.Single(tags, x => (bool)x["selected"]!);
    }

    [Theory]
    [InlineData(1, "The file \"f0.png\" was saved.")]
    [InlineData(2, "2 files were saved.")]
    [InlineData(0, "Missing file ID(s).")]
    public async Task Saving_answers_the_message_for_one_or_several_files(int count, string message)
    {
        using var media = await Media.StartAsync();
        // Every uploaded file gets the same title and one tag. Count 0 sends no Ids at all, which
        // gives success false and the missing-ids message.
        var form = new List<(string, object)> { ("Title", "same"), ("SelectedTags", "x") };
        for (var i = 0; i < count; i++)
            form.Add(("Ids", await media.UploadAsync("file", $"f{i}.png", Png())));

        var result = await media.PostAsync("savefile", form.ToArray());
        var titles = (await media.FilesAsync()).Select(x => (string?)x["title"]).ToList();

        Assert.Equal(count > 0, (bool)result["success"]!);
        Assert.Equal(message, (string?)result["message"]);
        // Every saved file carries the title. Zero files gives an empty list.
        Assert.Equal(Enumerable.Repeat("same", count), titles);
    }

    // ── WebP ──────────────────────────────────────────────────────────

    [Fact]
    public async Task Converts_images_to_a_webp_copy_beside_them_and_skips_other_files()
    {
        using var media = await Media.StartAsync();
        var png = await media.UploadAsync("file", "photo.png", Png(8, 5));
        var txt = await media.UploadAsync("file", "notes.txt", Text);

        // The text file is skipped without error: it has no entry in data and is not counted in
        // converted.
        var first = await media.PostAsync("converttowebp", ("ids", png), ("ids", txt));
        // Converting again adds a second copy, photo-1.webp, next to the first.
        var second = await media.PostAsync("converttowebp", ("ids", png));
        var webps = (await media.FilesAsync(("Extensions", "webp"))).OrderBy(x => (int)x["id"]!).ToList();

        Assert.True((bool)first["success"]!, first.ToString());
        Assert.Equal(1, (int)first["data"]!["converted"]!);
        Assert.Null(first["data"]![txt.ToString()]);
        Assert.Equal("photo.webp", (string?)first["data"]![png.ToString()]!["name"]);
        Assert.Equal("photo-1.webp", (string?)second["data"]![png.ToString()]!["name"]);
        Assert.Equal(["file/photo.webp", "file/photo-1.webp"], webps.Select(x => (string)x["path"]!));
        // Both copies keep the 8×5 size of the source.
        Assert.All(webps, x => Assert.Equal((8, 5, "image/webp"), ((int)x["width"]!, (int)x["height"]!, (string)x["mime"]!)));
        var bytes = await media.Client.GetByteArrayAsync((string)webps[0]["url"]!);
        // A WebP file is a RIFF container whose bytes 8 to 11 read WEBP, so this checks the served
        // bytes are WebP.
        Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
    }

    // ── Browse button and editor media ────────────────────────────────

    [Theory]
    [InlineData(true, null, true)]
    [InlineData(true, "False", false)]
    [InlineData(false, null, false)]
    public async Task The_file_uploader_page_gets_the_browse_button_and_editor_media_only_while_the_media_manager_is_active(bool licensed, string? feature, bool shown)
    {
        var factory = licensed ? new StandInFactory().WithLicense() : new StandInFactory();
        if (feature != null)
            factory.Settings["StandIn:Settings:EasyCreatorSettings.FeatureMediaManager"] = feature;
        using var media = await Media.StartAsync(factory);

        // The platform's file uploader page, where the ec-browse-media button and
        // ec-summernote-media element are expected.
        var html = await media.Client.GetStringAsync("/admin/media/picker");

        // The uploader field is there in every case; only the additions depend on the gate.
        Assert.Contains("fileupload-value", html);
        Assert.Equal(shown, html.Contains("class=\"ec-browse-media\""));
        Assert.Equal(shown, html.Contains("id=\"ec-summernote-media\""));
        if (shown)
        {
            Assert.Contains("data-field=\"FileId\"", html);
            const string pickerUrl = "/Admin/crseasycreator/media/index?pickMode=True&multiSelect=False&typeFilter=image";
            // In an HTML attribute & is written as &amp;, so the expected data-url is encoded
            // before searching.
            Assert.Contains("data-url=\"" + pickerUrl.Replace("&", "&amp;") + "\"", html);
            // The unencoded URL is then opened to check that the picker it points at starts in
            // pick mode with the image filter.
            var picker = await media.Client.GetStringAsync(pickerUrl);
            Assert.Contains("\"PickMode\":true", picker);
            Assert.Contains("\"TypeFilter\":\"image\"", picker);
            Assert.Contains("Browse media", html);
        }
    }
}
