/*
 * Drives the story admin endpoints over HTTP against a licensed factory, then reads the stored
 * story, template or media back through the factory's service provider to check what was
 * persisted. Small helpers post url-encoded forms to actions under Base, parse JSON replies, save
 * a media file and store a layout as a user template. Story creation, editor opening and story
 * loading come from the statically imported LayoutEditorTests helpers. Each test builds its own
 * factory and disposes it at its end. The tests cover slider pages, story containers, the template
 * picker with import and export, slot templates, and the canvas and slider-config JSON saves.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Layout;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using static QUALARA.EasyCreator.Tests.LayoutEditorTests;

namespace QUALARA.EasyCreator.Tests;

/// <summary>Slider and container editors, templates, slot templates, canvas and slider-config saves, behind the gate.</summary>
public class TemplateTests
{
    /// <summary>
    /// Every request appends an action name to this prefix, e.g. "savelayout" gives
    /// "/admin/crseasycreator/story/savelayout".
    /// </summary>
    private const string Base = "/admin/crseasycreator/story/";

    /// <summary>
    /// Sends the pairs as a url-encoded form body. Because the parameter is an array, a name may
    /// repeat, which the container test uses to post several StoryIds. No antiforgery token is
    /// added here, so a route that checks one needs the token pair passed in explicitly.
    /// </summary>
    private static Task<HttpResponseMessage> PostAsync(HttpClient client, string action, params (string Name, string Value)[] form)
        => client.PostAsync(Base + action, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))));

    /// <summary>
    /// Takes the pending response task so calls can be passed inline, awaits it, reads the body as
    /// text and returns the root element. A body that is not JSON makes Parse throw.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(Task<HttpResponseMessage> response)
        => JsonDocument.Parse(await (await response).Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Runs inside the factory's service provider and returns the id of the saved file. The file
    /// goes under "catalog/", and DuplicateFileHandling.Rename lets the same name be saved twice
    /// without failing.
    /// </summary>
    private static Task<int> SaveMediaAsync(StandInFactory factory, string name)
        => factory.GetAsync(async sp =>
        {
            // The file content is the bytes decoded from the fixed Base64 literal.
            using var stream = new MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
            return (await sp.GetRequiredService<IMediaService>().SaveFileAsync("catalog/" + name, stream, false, DuplicateFileHandling.Rename)).Id;
        });

    /// <summary>
    /// Serializes the document with LayoutJsonIo and stores it as a user template. hasContent is
    /// passed straight through, which the import test later reads back as HasContent. The stored
    /// entity is returned so callers can use its Id and Key.
    /// </summary>
    private static Task<EasyLayoutTemplate> SaveTemplateAsync(StandInFactory factory, string name, LayoutDocument doc, bool hasContent = false)
        => factory.GetAsync(sp => sp.GetRequiredService<IEasyLayoutTemplateStore>().SaveAsync(name, null, LayoutJsonIo.Serialize(doc), hasContent));

    /// <summary>
    /// Builds a one-page document by appending the given nodes to the root of NewEmpty, e.g.
    /// Doc(Panel("m", "html")) gives a root with one html panel.
    /// </summary>
    private static LayoutDocument Doc(params LayoutNode[] children)
    {
        var doc = LayoutDocument.NewEmpty();
        doc.Root.Children.AddRange(children);
        return doc;
    }

    // ---------------------------------------------------------------- slider

    [Fact]
    public async Task A_slider_opens_the_picker_first_then_edits_one_page_at_a_time_and_keeps_every_page()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "slider", StoryType.Slider);

        // Before a template is chosen, the editor route shows the template picker form, which the
        // ec-template-form assertion checks.
        var picker = await (await client.GetAsync(Base + "editor/" + id)).Content.ReadAsStringAsync();
        await PostAsync(client, "selecttemplate", ("id", id.ToString()), ("key", "blank"));
        // The editor is reopened after every post, because each save redirects and the fields of
        // newly added panels only appear in a fresh form.
        var first = await OpenAsync(client, id);
        // Adding a panel answers a redirect whose Location query carries open= followed by the new
        // node's id.
        var addPanel = await first.PostAsync(client, "savelayout", ("command", "add:root:text"));
        first = await OpenAsync(client, id);
        // The regex takes the text after open= up to the next &. The text field name is Prefix of
        // that id with ".Content.Text" appended.
        first.Set(first.Prefix(Regex.Match(addPanel.Headers.Location!.ToString(), "open=([^&]+)").Groups[1].Value) + ".Content.Text", "First page");
        // addpage stores the current page and redirects to the new page, hence the page=1
        // assertion.
        var added = await first.PostAsync(client, "savelayout", ("command", "addpage"));
        var second = await OpenAsync(client, id, "?page=1");
        await second.PostAsync(client, "savelayout", ("command", "add:root:html"));
        second = await OpenAsync(client, id, "?page=1");
        // Interval and direction are set from page 1's form, yet the assertions read them from the
        // document as a whole.
        second.Set("SliderInterval", "7").Set("SliderDirection", "vertical");
        second.Fields.RemoveAll(f => f.Key == "PagePublished" && f.Value == "true"); // unpublish page 2
        // gotopage:0 stores page 1 before redirecting to page=0: its html panel, the unpublished
        // flag and the slider settings all appear in the loaded layout.
        var gone = await second.PostAsync(client, "savelayout", ("command", "gotopage:0"));
        var story = await LoadStoryAsync(factory, id);
        var doc = LayoutJsonIo.Parse(story.LayoutJson);

        Assert.Contains("id=\"ec-template-form\"", picker);
        Assert.Equal("1", first["PageCount"]);
        Assert.Contains("page=1", added.Headers.Location!.ToString());
        Assert.Contains("page=0", gone.Headers.Location!.ToString());
        Assert.Equal(2, doc.Pages.Count);
        Assert.Equal(("text", "First page"), (doc.Pages[0].Children.Single().Type, doc.Pages[0].Children.Single().Content.Text));
        Assert.Equal("html", doc.Pages[1].Children.Single().Type);
        Assert.Equal((7, "vertical", true, false), (doc.SliderInterval, doc.SliderDirection, doc.Pages[0].Published, doc.Pages[1].Published));
        // The cached HTML carries the vertical modifier class and the saved interval. Only page
        // 0's text is checked in the cache.
        Assert.Contains("class=\"ec-slider ec-slider--story ec-slider--vert\" data-interval=\"7\"", story.HtmlCache);
        Assert.Contains("First page", story.HtmlCache);
        // The slider markup goes with a script under the module's static path, and this checks
        // that the path answers 200.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Modules/QUALARA.EasyCreator/js/easycreator/ec-slider.js")).StatusCode);
    }

    /// <summary>
    /// Each row gives the start page, the command, the expected page order by text and the page the
    /// redirect opens. Moves at an edge leave the order unchanged. Removing the last page opens the
    /// new last page, index 1. gotopage:9 on three pages opens index 2.
    /// </summary>
    [Theory]
    [InlineData(0, "movepageleft", "A,B,C", 0)]   // first page: nothing to the left
    [InlineData(2, "movepageright", "A,B,C", 2)]  // last page: nothing to the right
    [InlineData(0, "movepageright", "B,A,C", 1)]
    [InlineData(2, "movepageleft", "A,C,B", 1)]
    [InlineData(0, "removepage", "B,C", 0)]
    [InlineData(2, "removepage", "A,B", 1)]
    [InlineData(1, "gotopage:9", "A,B,C", 2)]
    public async Task Page_commands_keep_their_bounds(int page, string command, string expected, int openedPage)
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "pages", StoryType.Slider);
        await factory.GetAsync(async sp =>
        {
            var doc = LayoutDocument.NewEmpty();
            // Three pages, each a root container with one text panel whose id is "p" plus the
            // letter and whose text is the letter, so the page order can be read back as "A,B,C".
            doc.Pages = new[] { "A", "B", "C" }.Select(t => Container("root", Panel("p" + t, "text", c => c.Text = t))).ToList();
            // The layout is stored through the service directly rather than the editor form.
            await sp.GetRequiredService<IEasyStoryService>().SaveLayoutAsync(id, doc, false, false, false);
            return 0;
        });

        // Opens the editor on the start page and posts the command from that page's form.
        var response = await (await OpenAsync(client, id, "?page=" + page)).PostAsync(client, "savelayout", ("command", command));
        var pages = LayoutJsonIo.Parse((await LoadStoryAsync(factory, id)).LayoutJson).Pages;

        // Joins the single panel text of each page, e.g. moving page 0 right gives "B,A,C".
        Assert.Equal(expected, string.Join(",", pages.Select(p => p.Children.Single().Content.Text)));
        Assert.Contains("page=" + openedPage, response.Headers.Location!.ToString());
    }

    [Fact]
    public async Task Removing_a_page_keeps_the_stored_panel_of_the_page_that_moves_into_its_place()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "pages", StoryType.Slider);
        await factory.GetAsync(async sp =>
        {
            var doc = LayoutDocument.NewEmpty();
            doc.Pages = new[] { "A", "B" }.Select(t => Container("root", Panel("p" + t, "html", c => c.Html = "<p>" + t + "</p>"))).ToList();
            await sp.GetRequiredService<IEasyStoryService>().SaveLayoutAsync(id, doc, false, false, false);
            return 0;
        });
        // Reads the id of the stored panel row for this story with node key "pB". SingleAsync
        // throws unless exactly one such row exists.
        Task<int> PanelIdAsync() => factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorPanels().Where(p => p.StoryId == id && p.NodeKey == "pB").Select(p => p.Id).SingleAsync());

        // A plain save first, so a row for pB exists to compare against.
        await (await OpenAsync(client, id)).PostAsync(client, "savelayout", ("command", "save"));
        var before = await PanelIdAsync();
        // Removing page 0 moves B into its place. The assertion requires B's panel row to keep its
        // id rather than be replaced by a new row.
        await (await OpenAsync(client, id)).PostAsync(client, "savelayout", ("command", "removepage"));

        Assert.Equal(before, await PanelIdAsync());
    }

    // ---------------------------------------------------------------- container

    [Fact]
    public async Task The_container_editor_lists_arranges_and_saves_its_stories_with_a_clamped_gap()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        // Two member stories with distinct html. Another container and the box itself are created
        // to check that containers are not offered as members.
        var one = await CreateStoryAsync(factory, "one", layout: d => d.Root.Children.Add(Panel("h", "html", c => c.Html = "<p>Story one</p>")));
        var two = await CreateStoryAsync(factory, "two", layout: d => d.Root.Children.Add(Panel("h", "html", c => c.Html = "<p>Story two</p>")));
        await CreateStoryAsync(factory, "other-container", StoryType.Container);
        var id = await CreateStoryAsync(factory, "box", StoryType.Container);

        var editor = await (await client.GetAsync(Base + "editor/" + id)).Content.ReadAsStringAsync();
        // Takes the value of the hidden token input that follows the container form. Singleline
        // lets .*? cross line breaks, and the lazy match stops at the first token after the form's
        // id.
        var token = Regex.Match(editor, "id=\"ec-container-form\".*?name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"", RegexOptions.Singleline).Groups[1].Value;
        // Posted without the token, so it answers 400. Neither gap 10 nor story one alone shows up
        // in the stored result.
        var refused = await PostAsync(client, "savestorycontainer", ("StoryId", id.ToString()), ("Gap", "10"), ("StoryIds", one.ToString()));
        // Gap 350 is stored as 200. The id list keeps the order two, one and drops the non-numeric
        // "x" and the empty entry.
        var saved = await PostAsync(client, "savestorycontainer", ("__RequestVerificationToken", token), ("StoryId", id.ToString()), ("Gap", "350"),
            ("StoryIds", two.ToString()), ("StoryIds", "x"), ("StoryIds", one.ToString()), ("StoryIds", ""));
        var story = await LoadStoryAsync(factory, id);
        var doc = LayoutJsonIo.Parse(story.LayoutJson);
        var reopened = await (await client.GetAsync(Base + "editor/" + id)).Content.ReadAsStringAsync();
        // The embed route answers JSON with the story's html. An unknown id gives ok set to false.
        var embed = await JsonAsync(client.GetAsync(Base + "getembedstoryhtml/" + one));
        var missing = await JsonAsync(client.GetAsync(Base + "getembedstoryhtml/99999"));

        // The editor page must not contain the text "Plugins.QUALARA.EasyCreator.".
        Assert.DoesNotContain("Plugins.QUALARA.EasyCreator.", editor);
        // Only non-container stories are offered: one appears, while the other container and the
        // box itself do not.
        Assert.Contains(">one</option>", editor);
        Assert.DoesNotContain(">other-container</option>", editor);
        Assert.DoesNotContain(">box</option>", editor);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        Assert.Equal(200d, doc.ContainerGap);
        Assert.Equal(new[] { two, one }, doc.ContainerStoryIds);
        Assert.Equal(new[] { two.ToString(), one.ToString() }, Regex.Matches(reopened, "data-story-id=\"(\\d+)\"").Select(m => m.Groups[1].Value));
        // The cache renders the members in saved order, so story two's text comes before story
        // one's.
        Assert.True(story.HtmlCache.IndexOf("Story two") < story.HtmlCache.IndexOf("Story one"));
        Assert.Contains("<p>Story one</p>", embed.GetProperty("html").GetString());
        Assert.False(missing.GetProperty("ok").GetBoolean());
    }

    /// <summary>
    /// Rows: "-5" is clamped to 0, "abc" does not parse and gives 16, and "12.5" parses with a dot
    /// and stays 12.5. With 350 stored as 200 above, the kept range runs from 0 to 200.
    /// </summary>
    [Theory]
    [InlineData("-5", 0d)]
    [InlineData("abc", 16d)]
    [InlineData("12.5", 12.5d)]
    public async Task The_container_gap_is_read_invariantly_and_clamped(string gap, double expected)
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "box", StoryType.Container);
        var editor = await (await client.GetAsync(Base + "editor/" + id)).Content.ReadAsStringAsync();
        var token = Regex.Match(editor, "id=\"ec-container-form\".*?name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"", RegexOptions.Singleline).Groups[1].Value;

        // The token is sent so the post is accepted and the gap is stored.
        await PostAsync(client, "savestorycontainer", ("__RequestVerificationToken", token), ("StoryId", id.ToString()), ("Gap", gap));

        Assert.Equal(expected, LayoutJsonIo.Parse((await LoadStoryAsync(factory, id)).LayoutJson).ContainerGap);
    }

    // ---------------------------------------------------------------- templates

    [Fact]
    public async Task The_picker_offers_built_in_and_user_templates_and_applies_them_with_new_ids()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        // A user template named "Mine" is offered in the picker with the value "user-mine".
        await SaveTemplateAsync(factory, "Mine", Doc(Panel("m", "html")));
        // This template sets Pages, and applying it turns the story into a slider.
        var sliderTemplate = await SaveTemplateAsync(factory, "Slides", new LayoutDocument { Pages = new() { Container("root", Panel("s", "text")) } });
        var id = await CreateStoryAsync(factory, "story");

        var picker = await (await client.GetAsync(Base + "templates/" + id)).Content.ReadAsStringAsync();
        // Applying a template redirects to the story's editor.
        var applied = await PostAsync(client, "selecttemplate", ("id", id.ToString()), ("key", "two-columns"));
        var builtIn = await LoadStoryAsync(factory, id);
        await PostAsync(client, "selecttemplate", ("id", id.ToString()), ("key", sliderTemplate.Key));
        var slider = await LoadStoryAsync(factory, id);
        // hero makes the story a Page. blank also gives a Page and leaves the root empty.
        await PostAsync(client, "selecttemplate", ("id", id.ToString()), ("key", "hero"));
        var page = await LoadStoryAsync(factory, id);
        await PostAsync(client, "selecttemplate", ("id", id.ToString()), ("key", "blank"));
        var blank = await LoadStoryAsync(factory, id);

        Assert.Contains("value=\"two-columns\"", picker);
        Assert.Contains("value=\"hero\"", picker);
        Assert.Contains("value=\"user-mine\"", picker);
        Assert.Equal($"/admin/crseasycreator/story/editor/{id}", applied.Headers.Location!.ToString(), ignoreCase: true);
        var columns = LayoutJsonIo.Parse(builtIn.LayoutJson).Root.Children;
        Assert.Equal(2, columns.Count);
        // The applied columns must not keep the ids "left" or "right", so node ids are renewed
        // when a template is applied.
        Assert.DoesNotContain(columns, c => c.Id is "left" or "right");
        Assert.Equal(("two-columns", StoryType.Widget), (builtIn.TemplateKey, builtIn.StoryType));
        Assert.Equal(StoryType.Slider, slider.StoryType);
        Assert.Equal(StoryType.Page, page.StoryType);
        Assert.Equal(("blank", StoryType.Page), (blank.TemplateKey, blank.StoryType));
        Assert.Empty(LayoutJsonIo.Parse(blank.LayoutJson).Root.Children);
    }

    [Fact]
    public async Task A_built_in_template_wins_over_a_user_template_with_the_same_key_and_a_user_template_can_be_deleted()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        // A user template is saved, then its key is rewritten in the database to "two-columns" so
        // it collides with the built-in key.
        var same = await SaveTemplateAsync(factory, "Two columns", Doc(Panel("only", "html")));
        await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            (await db.QualaraEasyCreatorTemplates().SingleAsync(t => t.Id == same.Id)).Key = "two-columns";
            return await db.SaveChangesAsync();
        });
        var id = await CreateStoryAsync(factory, "story");

        // The built-in two-column layout is applied, with two root children, not the user
        // template's single panel.
        await PostAsync(client, "selecttemplate", ("id", id.ToString()), ("key", "two-columns"));
        // Deleting redirects back to the picker for this story, and no template rows remain
        // afterwards.
        var deleted = await PostAsync(client, "deletetemplate", ("id", id.ToString()), ("templateId", same.Id.ToString()));

        Assert.Equal(2, LayoutJsonIo.Parse((await LoadStoryAsync(factory, id)).LayoutJson).Root.Children.Count);
        Assert.Contains($"/templates/{id}", deleted.Headers.Location!.ToString(), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(0, await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorTemplates().CountAsync()));
    }

    [Fact]
    public async Task An_exported_template_imports_into_a_fresh_database_with_its_media_remapped()
    {
        byte[] zip;
        int oldImage;
        // The source factory lives in its own using block and is disposed before the target is
        // built. Only the zip bytes and the old image id are carried over.
        using (var source = new StandInFactory().WithLicense())
        {
            var client = await source.CreateAdminClientAsync();
            oldImage = await SaveMediaAsync(source, "hero.png");
            // The image panel points at the source media id, and hasContent is true.
            var template = await SaveTemplateAsync(source, "With picture", Doc(Panel("img", "image", c => c.ImageId = oldImage)), true);
            var export = await client.GetAsync(Base + "exporttemplate?templateId=" + template.Id);
            Assert.Equal("application/zip", export.Content.Headers.ContentType!.MediaType);
            zip = await export.Content.ReadAsByteArrayAsync();
        }
        using (var archive = new ZipArchive(new MemoryStream(zip)))
        {
            Assert.NotNull(archive.GetEntry("manifest.json"));
            // The archive holds manifest.json and each media file as media/ followed by the id,
            // two underscores and the file name.
            Assert.Contains(archive.Entries, e => e.FullName == $"media/{oldImage}__hero.png");
        }

        using var target = new StandInFactory().WithLicense();
        var targetClient = await target.CreateAdminClientAsync();
        // Two files are saved first so the imported file's id moves past the source's id, which
        // makes the NotEqual check meaningful.
        await SaveMediaAsync(target, "a.png");
        await SaveMediaAsync(target, "b.png");
        var id = await CreateStoryAsync(target, "story");
        // Multipart upload: the story id as "id" and the zip bytes as "file".
        var upload = new MultipartFormDataContent { { new StringContent(id.ToString()), "id" }, { new ByteArrayContent(zip), "file", "package.zip" } };
        var response = await targetClient.PostAsync(Base + "importtemplate", upload);
        // The import redirects, and its message is read from the page it redirects to. That page
        // HTML-encodes the quotes, hence HtmlDecode.
        var page = await (await targetClient.GetAsync(response.Headers.Location)).Content.ReadAsStringAsync();
        var imported = await target.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorTemplates().AsNoTracking().SingleAsync());
        var newImage = LayoutJsonIo.Parse(imported.LayoutJson).Root.Children.Single().Content.ImageId!.Value;
        var file = await target.GetAsync(sp => sp.GetRequiredService<IMediaService>().GetFileByIdAsync(newImage));

        Assert.Contains("The template \"With picture\" was imported.", WebUtility.HtmlDecode(page));
        Assert.Equal(("With picture", true), (imported.Name, imported.HasContent));
        Assert.NotEqual(oldImage, newImage);
        // The imported file keeps its original name and is placed in catalog/easycreator-imports.
        Assert.Equal(("hero.png", "catalog/easycreator-imports"), (file.Name, file.Directory));
    }

    /// <summary>
    /// Rows: an archive holding only readme.txt has no manifest, and a manifest without a layout is
    /// refused. Each message shows on the redirected page, and no template row is stored.
    /// </summary>
    [Theory]
    [InlineData("readme.txt", "hello", "manifest.json missing in template package.")]
    [InlineData("manifest.json", "{\"name\":\"x\"}", "Invalid template package (no layout).")]
    public async Task An_import_without_manifest_or_layout_is_refused_with_its_message(string entry, string text, string message)
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "story");
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed. Disposing the archive
        // finishes the zip, so ToArray is called only after the using block.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
            writer.Write(text);
        var upload = new MultipartFormDataContent { { new StringContent(id.ToString()), "id" }, { new ByteArrayContent(buffer.ToArray()), "file", "package.zip" } };

        var response = await client.PostAsync(Base + "importtemplate", upload);
        var page = await (await client.GetAsync(response.Headers.Location)).Content.ReadAsStringAsync();

        Assert.Contains(message, WebUtility.HtmlDecode(page));
        Assert.Equal(0, await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorTemplates().CountAsync()));
    }

    // ---------------------------------------------------------------- slot templates

    [Fact]
    public async Task Slot_values_per_viewport_fill_the_built_in_template_and_an_unknown_key_saves_nothing()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var image = await SaveMediaAsync(factory, "slot.png");
        var id = await CreateStoryAsync(factory, "slots");
        (string, string)[] Slots(string key) =>
        [
            ("StoryId", id.ToString()), ("TemplateKey", key),
            ("Slots[0].Name", "title"), ("Slots[0].Type", "Text"), ("Slots[0].Phone.Text", "Small <title>"), ("Slots[0].Desktop.Text", "Big title"),
            ("Slots[1].Name", "body"), ("Slots[1].Type", "Html"), ("Slots[1].Desktop.Html", "<p>Body</p>"),
            ("Slots[2].Name", "image"), ("Slots[2].Type", "Image"), ("Slots[2].Desktop.ImageFileId", image.ToString()),
        ];

        // The hero preview answers JSON whose html uses the desktop title.
        var preview = await JsonAsync(PostAsync(client, "composepreview", Slots("hero")));
        // The unknown key "nope" saves nothing, so the story's HtmlCache stays null.
        await PostAsync(client, "saveslots", Slots("nope"));
        var untouched = await LoadStoryAsync(factory, id);
        var saved = await PostAsync(client, "saveslots", Slots("hero"));
        var story = await LoadStoryAsync(factory, id);

        Assert.True(preview.GetProperty("ok").GetBoolean());
        Assert.Contains("<h1 class=\"ec-hero-title\">Big title</h1>", preview.GetProperty("html").GetString());
        Assert.Null(untouched.HtmlCache);
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        Assert.Equal("hero", story.TemplateKey);
        // The phone wrapper uses the phone title, HTML-encoded.
        Assert.Contains("<div class=\"ec-rwp ec-rwp--phone\"><section class=\"ec-hero\"><h1 class=\"ec-hero-title\">Small &lt;title&gt;</h1>", story.HtmlCache);
        Assert.Contains("<div class=\"ec-rwp ec-rwp--tablet\"><section class=\"ec-hero\"><h1 class=\"ec-hero-title\">Small &lt;title&gt;</h1>", story.HtmlCache); // tablet takes the phone value
        // The desktop wrapper has the desktop title, the body html and an image pointing at the
        // saved media id.
        Assert.Contains("<div class=\"ec-rwp ec-rwp--desktop\"><section class=\"ec-hero\"><h1 class=\"ec-hero-title\">Big title</h1><div class=\"ec-hero-body\"><p>Body</p></div><div class=\"ec-hero-image\"><img src=\"/media/" + image, story.HtmlCache);
        Assert.Contains(".ec-hero{", story.CssCache);
        Assert.Contains(".ec-rwp--tablet", story.CssCache);
        var values = JsonDocument.Parse(story.SlotValuesJson).RootElement;
        // The stored values keep an empty tablet title. The tablet's phone value is therefore
        // filled in at render time, not stored.
        Assert.Equal(("Big title", ""), (values.GetProperty("desktop").GetProperty("title").GetString(), values.GetProperty("tablet").GetProperty("title").GetString()));
    }

    // ---------------------------------------------------------------- canvas and slider config

    [Fact]
    public async Task Canvas_and_slider_config_saves_answer_json_and_store_their_values()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "canvas");

        // The html carries an inline handler and a script. The stored HtmlCache keeps only
        // "<p>Hi</p>", and the css is kept.
        var canvas = await JsonAsync(PostAsync(client, "savecanvas", ("id", id.ToString()), ("html", "<p onclick=\"x()\">Hi</p><script>alert(1)</script>"), ("css", "p{color:red}")));
        var afterCanvas = await LoadStoryAsync(factory, id);
        // The slider config is stored as given, and this save leaves the html and css caches as
        // empty strings.
        var slider = await JsonAsync(PostAsync(client, "saveslider", ("id", id.ToString()), ("config", "{\"slides\":[1,2]}")));
        var afterSlider = await LoadStoryAsync(factory, id);
        var canvasMissing = await JsonAsync(PostAsync(client, "savecanvas", ("id", "99999"), ("html", "x")));
        var sliderMissing = await JsonAsync(PostAsync(client, "saveslider", ("id", "99999"), ("config", "{}")));

        Assert.True(canvas.GetProperty("ok").GetBoolean());
        Assert.Equal("<p>Hi</p>", afterCanvas.HtmlCache);
        Assert.Contains("color", afterCanvas.CssCache);
        Assert.True(slider.GetProperty("ok").GetBoolean());
        Assert.Equal(("{\"slides\":[1,2]}", "", ""), (afterSlider.SliderConfigJson, afterSlider.HtmlCache, afterSlider.CssCache));
        // The two routes answer an unknown id with different error texts: the canvas one names the
        // id, the slider one does not.
        Assert.Equal((false, "EasyStory 99999 not found"), (canvasMissing.GetProperty("ok").GetBoolean(), canvasMissing.GetProperty("error").GetString()));
        Assert.Equal((false, "Story not found"), (sliderMissing.GetProperty("ok").GetBoolean(), sliderMissing.GetProperty("error").GetString()));
    }
}
