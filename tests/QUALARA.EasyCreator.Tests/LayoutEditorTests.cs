/*
 * Drives the story layout editor over HTTP as a signed-in admin and checks what it stores: layout
 * JSON, baked HTML and CSS caches, panel rows and localized properties. Stories are seeded
 * straight through IEasyStoryService. The editor page is then fetched and its form parsed by
 * EditorForm. Fields are changed and the whole form is posted back with a command, and the story
 * is reloaded untracked from the database. Because each post sends every field the page rendered,
 * the order open, set, post, reload matters: a post without a fresh open sends stale values. Some
 * tests call NodeTree directly or read the storefront instead.
 */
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
using Smartstore.Core.Localization;

namespace QUALARA.EasyCreator.Tests;

/// <summary>The layout editor behind the gate: open, save with commands, live preview, languages, panels, save as template.</summary>
public class LayoutEditorTests
{
    /// <summary>
    /// Every editor action URL is this prefix plus the action name, e.g. Base + "savelayout" or
    /// Base + "editor/" + id.
    /// </summary>
    private const string Base = "/admin/crseasycreator/story/";

    // ---------------------------------------------------------------- helpers

    internal static Task<int> CreateStoryAsync(StandInFactory factory, string name, StoryType type = StoryType.Widget, Action<EasyStory> setup = null, Action<LayoutDocument> layout = null)
        => factory.GetAsync(async sp =>
        {
            var service = sp.GetRequiredService<IEasyStoryService>();
            // Every seeded story starts published, with SystemName and Title both set to name. The
            // setup callback runs after these defaults, so it can override them.
            var story = new EasyStory { SystemName = name, Title = name, StoryType = type, IsPublished = true };
            setup?.Invoke(story);
            var id = await service.CreateAsync(story);
            // Without a layout callback the story keeps whatever CreateAsync left. The
            // legacy-import, blog and picker cases rely on this.
            if (layout != null)
            {
                var doc = LayoutDocument.NewEmpty();
                layout(doc);
                // The layout is saved only after CreateAsync has returned the new id, because
                // SaveLayoutAsync needs it.
                await service.SaveLayoutAsync(id, doc, false, false, false);
            }
            return id;
        });

    /// <summary>
    /// AsNoTracking reads the row as it is now, so assertions see what the HTTP requests stored.
    /// SingleAsync throws if the id is missing.
    /// </summary>
    internal static Task<EasyStory> LoadStoryAsync(StandInFactory factory, int id)
        => factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorStories().AsNoTracking().SingleAsync(s => s.Id == id));

    internal static LayoutNode Panel(string id, string type, Action<NodeContent> content = null)
    {
        var n = LayoutNode.NewPanel(id, type);
        // The callback fills type-specific content inline, e.g. c => c.Html = "<p>x</p>".
        content?.Invoke(n.Content);
        return n;
    }

    internal static LayoutNode Container(string id, params LayoutNode[] children)
    {
        var n = LayoutNode.NewContainer(id);
        // Children keep argument order, which is the order Shape prints them in.
        n.Children.AddRange(children);
        return n;
    }

    /// <summary>The fields a browser would submit from the editor form, in document order.</summary>
    internal sealed class EditorForm
    {
        /// <summary>
        /// Singleline lets . cross line breaks. The lazy capture stops at the first closing form
        /// tag after the editor form opens.
        /// </summary>
        private static readonly Regex FormRx = new("<form[^>]*id=\"ec-layout-form\"[^>]*>(.*?)</form>", RegexOptions.Singleline);
        /// <summary>
        /// Matches whole textarea and select elements but only the opening tag of an input. Matches
        /// come in document order, so repeated names are kept in the order a browser would send
        /// them.
        /// </summary>
        private static readonly Regex FieldRx = new("<input\\b[^>]*>|<textarea\\b[^>]*>.*?</textarea>|<select\\b[^>]*>.*?</select>", RegexOptions.Singleline);
        /// <summary>
        /// Only lowercase or hyphenated attribute names with double-quoted values are read.
        /// </summary>
        private static readonly Regex AttrRx = new("\\b([a-z-]+)=\"([^\"]*)\"");

        public List<KeyValuePair<string, string>> Fields { get; } = new();
        public string Html { get; }

        public EditorForm(string html)
        {
            Html = html;
            var form = FormRx.Match(html);
            Assert.True(form.Success, "editor form missing");
            foreach (Match m in FieldRx.Matches(form.Groups[1].Value))
            {
                var tag = m.Value;
                // head is the opening tag alone, so attributes of nested option elements never mix
                // into the field's own attributes.
                var head = tag.Substring(0, tag.IndexOf('>') + 1);
                var attrs = AttrRx.Matches(head).ToDictionary(a => a.Groups[1].Value, a => WebUtility.HtmlDecode(a.Groups[2].Value));
                // Browsers do not submit nameless fields, so they are skipped here too.
                if (!attrs.TryGetValue("name", out var name)) continue;
                string value;
                if (tag.StartsWith("<textarea"))
                    value = WebUtility.HtmlDecode(tag[head.Length..tag.LastIndexOf("</textarea>", StringComparison.Ordinal)]);
                else if (tag.StartsWith("<select"))
                {
                    var options = Regex.Matches(tag, "<option\\b([^>]*)>");
                    // As in a browser, the option marked selected wins, otherwise the first
                    // option. A select without options yields an empty string.
                    var chosen = options.FirstOrDefault(o => o.Groups[1].Value.Contains("selected")) ?? options.FirstOrDefault();
                    value = chosen == null ? "" : WebUtility.HtmlDecode(AttrRx.Matches(chosen.Groups[1].Value).FirstOrDefault(a => a.Groups[1].Value == "value")?.Groups[2].Value ?? "");
                }
                else
                {
                    // Unchecked checkboxes are left out as a browser would; a checked one sends
                    // its value attribute.
                    if (attrs.GetValueOrDefault("type") == "checkbox" && !head.Contains("checked")) continue;
                    value = attrs.GetValueOrDefault("value") ?? "";
                }
                Fields.Add(new(name, value));
            }
        }

        /// <summary>
        /// Returns the first field of that name, or null when there is none, because the default
        /// KeyValuePair has a null Value.
        /// </summary>
        public string this[string name] => Fields.FirstOrDefault(f => f.Key == name).Value;

        /// <summary>Sets the first field of that name (a checkbox's "true" entry is added or dropped).</summary>
        public EditorForm Set(string name, string value)
        {
            // Only the first entry of that name is replaced. Later entries with the same name stay
            // in the list and are posted as well.
            var i = Fields.FindIndex(f => f.Key == name);
            if (i < 0) Fields.Add(new(name, value));
            else Fields[i] = new(name, value);
            return this;
        }

        /// <summary>The form name of the node with this id (e.g. "Root.Children[1]").</summary>
        public string Prefix(string nodeId) => Fields.First(f => f.Key.EndsWith(".Id") && f.Value == nodeId && !f.Key.Contains("Locales")).Key[..^3];

        public Task<HttpResponseMessage> PostAsync(HttpClient client, string action, params (string Name, string Value)[] extra)
        {
            // The extras go into a copy, so a command field never lingers in Fields for a later
            // post.
            var all = Fields.ToList();
            all.AddRange(extra.Select(e => new KeyValuePair<string, string>(e.Name, e.Value)));
            // FormUrlEncodedContent keeps list order and repeated keys, so indexed names such as
            // Root.Children[1].Id go out exactly as rendered.
            return client.PostAsync(Base + action, new FormUrlEncodedContent(all));
        }
    }

    internal static async Task<EditorForm> OpenAsync(HttpClient client, int id, string query = "")
    {
        // query is appended as given and must start with '?', e.g. "?vp=834&open=t1".
        var response = await client.GetAsync(Base + "editor/" + id + query);
        // Any non-OK answer fails the test here, before EditorForm looks for the form.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return new EditorForm(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Root children ids in order, containers with their children in brackets; ids not in <paramref name="known"/> show as "+".</summary>
    private static string Shape(LayoutNode n, ISet<string> known)
        => string.Join(",", n.Children.Select(c => (known.Contains(c.Id) ? c.Id : "+") + (c.IsContainer && c.Children.Count > 0 ? "[" + Shape(c, known) + "]" : "")));

    private static Task<int> SaveMediaAsync(StandInFactory factory, string name, byte[] data)
        => factory.GetAsync(async sp =>
        {
            using var stream = new MemoryStream(data);
            // Files go into the catalog folder. Rename gives a repeated name a new file name
            // instead of failing. The returned id is what image, file and slider panel fields
            // refer to.
            var file = await sp.GetRequiredService<IMediaService>().SaveFileAsync("catalog/" + name, stream, false, DuplicateFileHandling.Rename);
            return file.Id;
        });

    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    // ---------------------------------------------------------------- jobs

    [Fact]
    public async Task Editor_opens_a_layout_imports_a_legacy_story_starts_a_blog_repairs_ids_and_otherwise_shows_the_picker()
    {
        using var factory = new StandInFactory().WithLicense().WithBlogGate(true);
        var client = await factory.CreateAdminClientAsync();
        // One story per case the editor meets on opening: a stored layout, only a legacy
        // HtmlCache, a blog post with an older tagged post beside it, duplicate node ids, and
        // nothing at all.
        var withLayout = await CreateStoryAsync(factory, "layout", layout: d => d.Root.Children.Add(Panel("t1", "topic")));
        var legacy = await CreateStoryAsync(factory, "legacy", setup: s => s.HtmlCache = "<p>Old story</p>");
        await CreateStoryAsync(factory, "older-post", StoryType.Blog, s => s.Tags = "news, shop");
        var blog = await CreateStoryAsync(factory, "post", StoryType.Blog);
        var dup = await CreateStoryAsync(factory, "dup", layout: d => d.Root.Children.AddRange(new[] { Panel("x", "html"), Panel("x", "text") }));
        var empty = await CreateStoryAsync(factory, "empty");

        // The vp and open query values come back as the Viewport and OpenNodeId form fields.
        var opened = await OpenAsync(client, withLayout, "?vp=834&open=t1");
        var imported = await OpenAsync(client, legacy);
        var blogForm = await OpenAsync(client, blog);
        // After this open, the test reads the dup story's ids from the database.
        await OpenAsync(client, dup);
        // Read as raw text instead of through OpenAsync, because the picker page has no
        // ec-layout-form and EditorForm would fail.
        var picker = await (await client.GetAsync(Base + "editor/" + empty)).Content.ReadAsStringAsync();

        Assert.DoesNotContain("Plugins.QUALARA.EasyCreator.", opened.Html + blogForm.Html + picker);
        Assert.Equal("834", opened["Viewport"]);
        Assert.Equal("t1", opened["OpenNodeId"]);
        Assert.Contains("About us</option>", opened.Html); // topic select list from the stand-in's topics
        Assert.Equal("<p>Old story</p>", imported["Root.Children[0].Content.Html"]);
        Assert.Contains("Old story", (await LoadStoryAsync(factory, legacy)).LayoutJson); // imported once and saved
        var blogDoc = LayoutJsonIo.Parse((await LoadStoryAsync(factory, blog)).LayoutJson);
        // After opening, the blog post's layout is stacked at all three breakpoints.
        Assert.Equal((AutoArrangeMode.Stacked, AutoArrangeMode.Stacked, AutoArrangeMode.Stacked), (blogDoc.ArrangeDesktop, blogDoc.ArrangeTablet, blogDoc.ArrangePhone));
        Assert.Equal("true", blogForm["WriterMode"]);
        // The older post's tags "news, shop" show up as separate AvailableTags[n] fields, so
        // "news" appears on its own.
        Assert.Contains("news", blogForm.Fields.Where(f => f.Key.StartsWith("AvailableTags[")).Select(f => f.Value));
        var ids = LayoutJsonIo.Parse((await LoadStoryAsync(factory, dup)).LayoutJson).Root.Children.Select(c => c.Id).ToList();
        // The two panels both seeded with id x must come back with two distinct ids.
        Assert.Equal(2, ids.Distinct().Count());
        Assert.Contains("id=\"ec-template-form\"", picker);
        Assert.Contains("Two columns", picker);
    }

    [Fact]
    public async Task An_editor_session_adds_edits_previews_saves_and_reopens_with_everything_kept()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "session", layout: d =>
        {
            var box = Container("box", Panel("hello", "html", c => c.Html = "<p>Hello</p>"));
            // Geometry and style are set on the node directly, so the test can check they survive
            // a round trip in which the form only renders them and posts them back.
            box.Rotation = 3; box.Style.BgColor = "#abcdef"; box.X = 40; box.W = 500; box.H = 300;
            d.Root.Children.Add(box);
            d.Root.Children.Add(Panel("btns", "buttonlist", c => c.Buttons = new() { new ButtonItem { Label = "Go", Href = "/go", UseBgColor = true, BgColor = "#112233" } }));
        });

        // add a text panel into the container, at the tablet breakpoint
        var form = await OpenAsync(client, id);
        // Viewport travels in the form, and the redirect must carry it back as vp=834.
        form.Set("Viewport", "834");
        // add:box:text puts a text panel inside the node with id box. The answer is a redirect
        // whose open= value is the new panel's id.
        var added = await form.PostAsync(client, "savelayout", ("command", "add:box:text"));
        Assert.Equal(HttpStatusCode.Redirect, added.StatusCode);
        var location = added.Headers.Location!.ToString();
        Assert.Contains("vp=834", location);
        var newId = Regex.Match(location, "open=([^&]+)").Groups[1].Value;

        // edit it, preview, save
        form = await OpenAsync(client, id, location[location.IndexOf('?')..]);
        Assert.Equal("834", form["Viewport"]);
        // Prefix finds the new node's form name, e.g. Root.Children[0].Children[0], so the field
        // name is built without knowing its index.
        form.Set(form.Prefix(newId) + ".Content.Text", "Fresh text");
        var before = (await LoadStoryAsync(factory, id)).HtmlCache;
        // The preview answers JSON with success and html. The stage value is sent as an extra
        // field next to the form.
        var preview = JsonDocument.Parse(await (await form.PostAsync(client, "composelayoutpreview", ("stage", "tablet"))).Content.ReadAsStringAsync()).RootElement;
        Assert.True(preview.GetProperty("success").GetBoolean());
        Assert.Contains("Fresh text", preview.GetProperty("html").GetString());
        Assert.Equal(before, (await LoadStoryAsync(factory, id)).HtmlCache); // the preview writes nothing
        await form.PostAsync(client, "savelayout", ("command", "save"));
        var saved = await LoadStoryAsync(factory, id);

        // reopen and save unchanged: nothing changes
        await (await OpenAsync(client, id)).PostAsync(client, "savelayout", ("command", "save"));
        var again = await LoadStoryAsync(factory, id);

        var doc = LayoutJsonIo.Parse(saved.LayoutJson);
        var box = doc.Root.Children.Single(c => c.Id == "box");
        Assert.Equal((3d, "#abcdef", 40d, 500d), (box.Rotation, box.Style.BgColor, box.X!.Value, box.W!.Value));
        // The added panel lands first in the container, ahead of hello.
        Assert.Equal(new[] { newId, "hello" }, box.Children.Select(c => c.Id));
        Assert.Equal("#112233", doc.Root.Children.Single(c => c.Id == "btns").Content.Buttons[0].BgColor);
        Assert.Contains("Fresh text", saved.HtmlCache);
        Assert.Contains("<p>Hello</p>", saved.HtmlCache);
        Assert.Contains(".ec-n-box-s" + id, saved.CssCache); // CSS scoped per story
        Assert.Equal(saved.LayoutJson, again.LayoutJson);
        Assert.Equal(saved.HtmlCache, again.HtmlCache);
    }

    [Fact]
    public async Task The_page_adds_and_sets_up_a_product_list_and_picks_an_image_through_the_media_manager()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var products = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().Products.Where(p => p.Name == "Smart Watch" || p.Name == "Classic T-Shirt").ToDictionaryAsync(p => p.Name, p => p.Id));
        var img = await SaveMediaAsync(factory, "pic.png", Png);
        var id = await CreateStoryAsync(factory, "catalog", setup: s => s.WidgetZones = "home_page_top", layout: d => d.Root.Children.Add(Panel("pic", "image")));

        var form = await OpenAsync(client, id);
        // Each listed type must be offered as an add:root:<type> button value.
        foreach (var type in new[] { "productlist", "warengruppe", "hersteller", "productdetail", "newsletter", "script" })
            Assert.Contains($"value=\"add:root:{type}\"", form.Html);
        // The browse button points at the media manager in pick mode with an image filter, with &
        // encoded as &amp;. data-field is the form name with dots and brackets turned into
        // underscores: Root.Children[0].Content.ImageId becomes Root_Children_0__Content_ImageId.
        Assert.Contains("data-field=\"Root_Children_0__Content_ImageId\" data-url=\"/Admin/crseasycreator/media/index?pickMode=True&amp;multiSelect=False&amp;typeFilter=image\"", form.Html);
        form.Set("Root.Children[0].Content.ImageId", img.ToString()); // what the picker puts into the field
        // The add command also stores the other posted fields. The image id set above comes back
        // in the reopened form and so survives the final save.
        var location = (await form.PostAsync(client, "savelayout", ("command", "add:root:productlist"))).Headers.Location!.ToString();
        form = await OpenAsync(client, id, location[location.IndexOf('?')..]);
        var list = form.Prefix(Regex.Match(location, "open=([^&]+)").Groups[1].Value);
        // Set returns the form, so the three product list fields are chained. The ids are joined
        // as "watchId,shirtId".
        form.Set(list + ".Content.PickingType", "manual").Set(list + ".Content.ManualProductIdsCsv", $"{products["Smart Watch"]},{products["Classic T-Shirt"]}").Set(list + ".Content.Columns", "2");
        await form.PostAsync(client, "savelayout", ("command", "save"));

        // A client that is not signed in reads the home page, where the story shows in the
        // home_page_top zone.
        var html = await factory.CreateClient().GetStringAsync("/");
        // Manual picking keeps the order of the comma-separated ids: Smart Watch first, then
        // Classic T-Shirt.
        Assert.Equal(new[] { "Smart Watch", "Classic T-Shirt" }, CatalogBlockTests.ShownProducts(html));
        Assert.DoesNotContain("Plugins.QUALARA.EasyCreator.", form.Html);
        // Columns=2 becomes a two-column CSS grid.
        Assert.Contains("grid-template-columns:repeat(2,", html);
        Assert.Equal(img, LayoutJsonIo.Parse((await LoadStoryAsync(factory, id)).LayoutJson).Root.Children.Single(c => c.Id == "pic").Content.ImageId);
    }

    /// <summary>
    /// Shape prints the root's children in order, a container's non-empty children in brackets, and
    /// unknown ids as +. The seeded tree a,b,c[d,e[f]] means the root holds a, b and c; c holds d
    /// and e; e holds f. Example: copy:e inserts the copy right after e inside c, and the copy and
    /// its child both get new ids, giving c[d,e[f],+[+]]. moveup:a at the top and movedown:c at the
    /// bottom leave the tree as it was.
    /// </summary>
    [Theory]
    [InlineData("save", "a,b,c[d,e[f]]")]
    [InlineData("add:nope:text", "+,a,b,c[d,e[f]]")]          // unknown target adds to the root
    [InlineData("add:c:html", "a,b,c[+,d,e[f]]")]
    [InlineData("addcontainer:e", "a,b,c[d,e[+,f]]")]
    [InlineData("addcontainer:f", "a,b,c[d,e[f]]")]            // f is on the fourth level: no deeper container
    [InlineData("copy:a", "a,+,b,c[d,e[f]]")]
    [InlineData("copy:e", "a,b,c[d,e[f],+[+]]")]              // the copy and its children get new ids
    [InlineData("remove:b", "a,c[d,e[f]]")]
    [InlineData("reorder:c,a", "c[d,e[f]],a,b")]              // b, not named, keeps its place at the end
    [InlineData("moveup:a", "a,b,c[d,e[f]]")]
    [InlineData("movedown:c", "a,b,c[d,e[f]]")]
    [InlineData("moveup:b", "b,a,c[d,e[f]]")]
    [InlineData("movedown:d", "a,b,c[e[f],d]")]
    public async Task Each_command_changes_the_tree_by_its_rule(string command, string expected)
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "cmd", layout: d => d.Root.Children.AddRange(new[]
        {
            Panel("a", "html"), Panel("b", "text"), Container("c", Panel("d", "html"), Container("e", Container("f"))),
        }));

        var form = await OpenAsync(client, id);
        // Every command goes through savelayout, and the test then reads the tree back from the
        // database.
        await form.PostAsync(client, "savelayout", ("command", command));

        var root = LayoutJsonIo.Parse((await LoadStoryAsync(factory, id)).LayoutJson).Root;
        // Only the six seeded ids are known, so any node the command created prints as +.
        Assert.Equal(expected, Shape(root, new HashSet<string> { "a", "b", "c", "d", "e", "f" }));
    }

    [Fact]
    public async Task Panels_are_stored_for_localizable_slots_only_and_orphans_are_removed()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "panels", layout: d => d.Root.Children.AddRange(new[]
        {
            Panel("h", "html", c => c.Html = "<p>x</p>"),
            Panel("t", "textblock", c => { c.Title = "T"; c.Text = "B"; }),
            Panel("v", "video", c => c.Url = "https://youtu.be/abcdef123"),
            Panel("bl", "buttonlist", c => c.Buttons = new() { new ButtonItem { Label = "Go" } }),
        }));
        // Node keys are read sorted, so the expected arrays below are in that order.
        Task<List<string>> KeysAsync() => factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorPanels().Where(p => p.StoryId == id).Select(p => p.NodeKey).OrderBy(k => k).ToListAsync());

        await (await OpenAsync(client, id)).PostAsync(client, "savelayout", ("command", "save"));
        var first = await KeysAsync();
        await (await OpenAsync(client, id)).PostAsync(client, "savelayout", ("command", "remove:h"));
        var second = await KeysAsync();

        // Only localizable slots get a row. The html panel uses its bare id, the textblock one row
        // each for title and text, and each button one row (bl#btn0). The video panel gets none.
        Assert.Equal(new[] { "bl#btn0", "h", "t#tbtext", "t#tbtitle" }, first);
        // Removing h also deletes its row, leaving no orphan.
        Assert.Equal(new[] { "bl#btn0", "t#tbtext", "t#tbtitle" }, second);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_text_typed_for_German_is_stored_for_German_only_and_baked_beside_the_master(bool twoLanguages)
    {
        using var factory = new StandInFactory().WithLicense();
        // With German unpublished only one language remains, and the editor renders no German
        // locale fields.
        if (!twoLanguages)
            await factory.GetAsync(async sp =>
            {
                var db = sp.GetRequiredService<SmartDbContext>();
                var german = await db.Set<Language>().SingleAsync(l => l.UniqueSeoCode == "de");
                german.Published = false;
                return await db.SaveChangesAsync();
            });
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "lang", layout: d => d.Root.Children.Add(Panel("h", "html", c => c.Html = "<p>Hello</p>")));
        var germanId = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().Set<Language>().Where(l => l.UniqueSeoCode == "de").Select(l => l.Id).SingleAsync());

        var form = await OpenAsync(client, id);
        // The German locale block is found by its LanguageId value, not by position.
        var locale = form.Fields.FirstOrDefault(f => f.Key.StartsWith("Root.Children[0].Locales[") && f.Key.EndsWith(".LanguageId") && f.Value == germanId.ToString()).Key;
        Assert.Equal(twoLanguages, locale != null);
        if (twoLanguages)
            form.Set(locale[..^".LanguageId".Length] + ".Html", "<p>Hallo</p>");
        await form.PostAsync(client, "savelayout", ("command", "save"));
        var story = await LoadStoryAsync(factory, id);
        // Localized values live in LocalizedProperties under the EasyPanel key group. The test
        // expects only the German value there.
        var rows = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().LocalizedProperties.AsNoTracking().Where(p => p.LocaleKeyGroup == "EasyPanel").ToListAsync());
        var reopened = await OpenAsync(client, id);

        if (twoLanguages)
        {
            Assert.Equal(new[] { (germanId, "<p>Hallo</p>") }, rows.Select(r => (r.LanguageId, r.LocaleValue)));
            Assert.Equal("<p>Hallo</p>", reopened[locale[..^".LanguageId".Length] + ".Html"]);
            // With two languages both variants are baked side by side, each marked with
            // data-ec-lang.
            Assert.Contains("data-ec-lang=\"en\"><p>Hello</p>", story.HtmlCache);
            Assert.Contains("data-ec-lang=\"de\"><p>Hallo</p>", story.HtmlCache);
        }
        else
        {
            Assert.Empty(rows);
            // With one language the markup is baked plain, without language markers.
            Assert.DoesNotContain("data-ec-lang", story.HtmlCache);
            Assert.Contains("<p>Hello</p>", story.HtmlCache);
        }
    }

    [Fact]
    public async Task A_blog_layout_stays_stacked_whatever_the_form_says()
    {
        using var factory = new StandInFactory().WithLicense().WithBlogGate(true);
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "post", StoryType.Blog);

        var form = await OpenAsync(client, id);
        // TwoColumns is posted for desktop, yet the reopened form must show Stacked. The Tags text
        // in the same post must still be saved.
        form.Set("ArrangeDesktop", "TwoColumns").Set("Tags", "alpha, beta");
        await form.PostAsync(client, "savelayout", ("command", "save"));
        var reopened = await OpenAsync(client, id);

        Assert.Equal("Stacked", reopened["ArrangeDesktop"]);
        Assert.Equal("alpha, beta", (await LoadStoryAsync(factory, id)).Tags);
        Assert.Equal("alpha, beta", reopened["Tags"]);
    }

    /// <summary>
    /// Each row gives a panel type, one content field as Name=Value, and a fragment the baked HTML
    /// must contain. {img}, {pdf} and {topic} are replaced by ids created in the test. The text row
    /// shows text being HTML-encoded, while the html rows pass through unchanged.
    /// </summary>
    public static TheoryData<string, string, string> PanelCases => new()
    {
        { "text", "Text=Hi <b>", "<p class=\"ec-text\">Hi &lt;b&gt;</p>" },
        { "textblock", "Title=Big news", "class=\"ec-tb-title\"" },
        { "html", "Html=<p>Raw <em>html</em></p>", "<p>Raw <em>html</em></p>" },
        { "html", "Html=<p title=\"crsstyleblock0placeholder\">x</p><style>.a{font-family:\"A\"}</style>", "<p title=\"crsstyleblock0placeholder\">x</p><style>.a{font-family:\"A\"}</style>" }, // marker-like text stays text
        { "html", "Html=<span><i class=\"bi bi-star-fill\"></i></span>", "<svg class=\"bi bi-star-fill\"" }, // icon from the bootstrap-icons sprite
        { "blog", "Html=<p>Blog body</p>", "<p>Blog body</p>" },
        { "image", "ImageId={img}", "<img class=\"ec-img" },
        { "video", "Url=https://youtu.be/abcdef123", "https://www.youtube-nocookie.com/embed/abcdef123" },
        { "map", "Query=Berlin", "maps.google.com/maps?q=Berlin" },
        { "buttonlist", "Buttons[0].Label=Go there", "Go there</a>" },
        { "addtocart", "ProductId=5", "/easycreator/addtocart?productId=5" },
        { "filedownload", "FileId={pdf}", "class=\"ec-file-download" },
        { "pdf", "FileId={pdf}", "class=\"ec-embed ec-embed--pdf\"" },
        { "topic", "TopicId={topic}", "We are the stand-in shop." },
        { "iframe", "Url=https://example.org/page", "ec-frame-open" },
        { "pictureslider", "ImageIdsCsv={img}", "ec-slider ec-slider--pic" },
    };

    [Theory]
    [MemberData(nameof(PanelCases))]
    public async Task Each_panel_type_renders_its_content_into_the_baked_html(string type, string content, string expected)
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var img = await SaveMediaAsync(factory, "pic.png", Png);
        var pdf = await SaveMediaAsync(factory, "doc.pdf", "%PDF-1.4\n%%EOF\n"u8.ToArray());
        var topic = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().Topics.Where(t => t.SystemName == "AboutUs").Select(t => t.Id).SingleAsync());
        var id = await CreateStoryAsync(factory, "panel", layout: d => d.Root.Children.Add(Panel("p", "html")));

        var form = await OpenAsync(client, id);
        // Changing Type on the seeded html panel keeps its node and form prefix, so one story
        // serves every type.
        form.Set("Root.Children[0].Type", type);
        // Splits at the first '=' only, so a value like <p title="…"> keeps its own '=' intact.
        var (field, value) = (content[..content.IndexOf('=')], content[(content.IndexOf('=') + 1)..]);
        form.Set("Root.Children[0].Content." + field, value.Replace("{img}", img.ToString()).Replace("{pdf}", pdf.ToString()).Replace("{topic}", topic.ToString()));
        await form.PostAsync(client, "savelayout", ("command", "save"));

        Assert.Contains(expected, (await LoadStoryAsync(factory, id)).HtmlCache);
    }

    [Fact]
    public async Task A_background_colour_goes_into_the_stylesheet_as_rgba_as_typed_or_else_transparent()
    {
        using var factory = new StandInFactory().WithLicense();
        static LayoutNode Coloured(string id, string colour)
        {
            var n = Panel(id, "text", c => c.Text = id);
            n.Style.BgColor = colour;
            return n;
        }
        // A six-digit hex colour, a three-digit hex colour, and a value with extra CSS after a
        // closing brace.
        var id = await CreateStoryAsync(factory, "colours", layout: d => d.Root.Children.AddRange(new[] { Coloured("a", "#ff8000"), Coloured("b", "#abc"), Coloured("c", "#abc}.x{color:red") }));

        var css = (await LoadStoryAsync(factory, id)).CssCache;

        // #ff8000 becomes rgba(255,128,0,1.00): ff is 255, 80 is 128, 00 is 0, and the alpha is
        // full.
        Assert.Contains("background-color:rgba(255,128,0,1.00)", css);
        // The short form #abc is written as typed.
        Assert.Contains("background-color:#abc", css);
        // The value that is not a plain hex colour becomes transparent, so the text after its
        // brace never reaches the stylesheet.
        Assert.Contains("background-color:transparent", css);
        Assert.DoesNotContain(".x{color:red", css);
    }

    [Fact]
    public void Ids_are_made_unique_on_the_slider_pages_too_and_a_root_mirroring_the_first_page_keeps_its_ids()
    {
        // Runs on NodeTree directly, without the web host.
        var doc = LayoutDocument.NewEmpty();
        doc.Root.Children.Add(Panel("a", "text"));
        // The root holds a. Two slider pages share the container id root: the first page repeats a
        // and has a panel with a null id, and the second page repeats a again.
        doc.Pages = new() { Container("root", Panel("a", "text"), Panel(null, "text")), Container("root", Panel("a", "text")) };

        // Returns true here, where ids had to change.
        Assert.True(NodeTree.EnsureUniqueIds(doc));
        var ids = doc.Pages.SelectMany(p => p.Children).Select(c => c.Id).ToList();

        // The first page keeps a, as the root does. The second a and the null id get fresh ids,
        // making three distinct ones.
        Assert.Equal("a", ids[0]);
        Assert.Equal(3, ids.Distinct().Count(id => !string.IsNullOrEmpty(id)));
        // The page containers keep their shared id root.
        Assert.Equal(("a", "root", "root"), (doc.Root.Children[0].Id, doc.Pages[0].Id, doc.Pages[1].Id));
    }

    [Theory]
    [InlineData("savetemplate", false)]
    [InlineData("savetemplatefull", true)]
    public async Task Save_as_template_stores_a_user_template_and_says_so(string command, bool full)
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "tpl", layout: d => d.Root.Children.Add(Panel("h", "html", c => c.Html = "<p>Content</p>")));

        var form = await OpenAsync(client, id);
        // NewTemplateName travels in the form. savetemplate stores the structure, and
        // savetemplatefull stores the content as well.
        var response = await form.Set("NewTemplateName", "My Layout").PostAsync(client, "savelayout", ("command", command));
        // The redirect is followed by hand so the next page's confirmation text can be read.
        var page = await (await client.GetAsync(response.Headers.Location)).Content.ReadAsStringAsync();
        var template = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorTemplates().AsNoTracking().SingleAsync());

        Assert.Contains("The template was saved.", page);
        // The key is built from the name: "My Layout" is lowercased, the space becomes a hyphen,
        // and user- is prefixed, giving user-my-layout.
        Assert.Equal(("user-my-layout", "My Layout", full), (template.Key, template.Name, template.HasContent));
        var panel = Assert.Single(LayoutJsonIo.Parse(template.LayoutJson).Root.Children);
        // Without full content the panel keeps its place in the tree but carries no Html.
        Assert.Equal(full ? "<p>Content</p>" : null, panel.Content?.Html);
    }
}
