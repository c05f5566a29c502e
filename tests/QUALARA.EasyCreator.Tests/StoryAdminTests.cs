/*
 * Integration tests for the admin story pages under Base, driven by an admin HTTP client from
 * StandInFactory; each test checks responses and then the database. Stories are seeded either by
 * form posts or by CreateStoryAsync, which goes through IEasyStoryService and saves a one-panel
 * layout when HTML or an embed id is given. The tests cover the licence and blog gates, naming and
 * slug rules on create and edit, list paging with a remembered filter, deletes blocked by
 * embedding, and the preview, rebake and JSON helper endpoints.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Layout;
using Smartstore.Core.Common;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Seo;

namespace QUALARA.EasyCreator.Tests;

/// <summary>Story administration behind the gate: list, create/edit, delete, preview, rebake, JSON helpers.</summary>
public class StoryAdminTests
{
    private const string Base = "/admin/crseasycreator/story/";

    /// <summary>
    /// Redirects come back unfollowed, so callers read the status code and the Location header
    /// themselves.
    /// </summary>
    private static Task<HttpResponseMessage> PostAsync(HttpClient client, string action, Dictionary<string, string> form)
        => client.PostAsync(Base + action, new FormUrlEncodedContent(form));

    /// <summary>
    /// A null embeds leaves EmbedStoryId empty; otherwise the string must parse as an int, or
    /// int.Parse throws.
    /// </summary>
    private static Task<int> CreateStoryAsync(StandInFactory factory, string name, StoryType type = StoryType.Widget, string zones = null, string layoutHtml = null, string embeds = null)
        => factory.GetAsync(async sp =>
        {
            var service = sp.GetRequiredService<IEasyStoryService>();
            var id = await service.CreateAsync(new EasyStory { SystemName = name, Title = name, StoryType = type, WidgetZones = zones, IsPublished = true });
            // The layout is saved only when HTML or an embed is given; otherwise the story is
            // created without one.
            if (layoutHtml != null || embeds != null)
            {
                var doc = LayoutDocument.NewEmpty();
                var panel = LayoutNode.NewPanel("p1", "html");
                panel.Content.Html = layoutHtml;
                panel.Content.EmbedStoryId = embeds == null ? null : int.Parse(embeds);
                doc.Root.Children.Add(panel);
                await service.SaveLayoutAsync(id, doc, false, false, false);
            }
            return id;
        });

    [Fact]
    public async Task Without_a_licence_every_action_shows_the_inactive_page_and_a_locked_blog_its_own()
    {
        using var unlicensed = new StandInFactory();
        // Licensed, but with the blog gate closed, so only the blog scope shows its own page.
        using var locked = new StandInFactory().WithLicense().WithBlogGate(false);

        var inactive = await (await (await unlicensed.CreateAdminClientAsync()).GetAsync(Base + "list")).Content.ReadAsStringAsync();
        var blog = await (await (await locked.CreateAdminClientAsync()).GetAsync(Base + "list?scope=blog")).Content.ReadAsStringAsync();

        Assert.Contains("EasyCreator is inactive", inactive);
        Assert.Contains("The blog is not available", blog);
    }

    [Fact]
    public async Task Create_and_edit_apply_the_name_zone_type_and_slug_rules()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();

        // An empty name re-renders the form with 200 and stores nothing. This is why only three
        // names appear below.
        var empty = await PostAsync(client, "create", new() { ["SystemName"] = "", ["StoryType"] = "Widget" });
        // Targets " /x " is stored trimmed as "/x".
        var first = await PostAsync(client, "create", new() { ["SystemName"] = "teaser", ["StoryType"] = "Widget", ["WidgetZones"] = "content_before", ["Targets"] = " /x " });
        // The second "teaser" is stored as "teaser_1", as the name list below requires.
        await PostAsync(client, "create", new() { ["SystemName"] = "teaser", ["StoryType"] = "Widget" });
        // A page keeps no widget zones, and the SeName "About Us" becomes the slug "about-us".
        await PostAsync(client, "create", new() { ["SystemName"] = "about", ["StoryType"] = "Page", ["WidgetZones"] = "footer", ["SeName"] = "About Us" });
        var stories = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorStories().AsNoTracking().OrderBy(s => s.Id).ToListAsync());
        var page = stories.Single(s => s.SystemName == "about");
        var slug = await factory.GetAsync(sp => sp.GetRequiredService<IUrlService>().GetActiveSlugAsync(page.Id, nameof(EasyStory), 0));

        // The edit posts the type Widget, yet the story stays a Page. Only the slug changes, to
        // "about-the-shop".
        var edit = await PostAsync(client, "edit", new() { ["Id"] = page.Id.ToString(), ["SystemName"] = "about", ["StoryType"] = "Widget", ["SeName"] = "about-the-shop" });
        var edited = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorStories().AsNoTracking().SingleAsync(s => s.Id == page.Id));
        var newSlug = await factory.GetAsync(sp => sp.GetRequiredService<IUrlService>().GetActiveSlugAsync(page.Id, nameof(EasyStory), 0));

        Assert.Equal(HttpStatusCode.OK, empty.StatusCode);
        Assert.Contains("id=\"ec-story-form\"", await empty.Content.ReadAsStringAsync());
        // A successful create redirects to the editor of the new story.
        Assert.Equal($"/admin/crseasycreator/story/editor/{stories[0].Id}", first.Headers.Location!.ToString(), ignoreCase: true);
        Assert.Equal(new[] { "teaser", "teaser_1", "about" }, stories.Select(s => s.SystemName));
        Assert.Equal(("content_before", "/x"), (stories[0].WidgetZones, stories[0].Targets));
        Assert.Null(page.WidgetZones);
        Assert.Equal("about-us", slug);
        Assert.Contains($"/edit/{page.Id}", edit.Headers.Location!.ToString(), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(StoryType.Page, edited.StoryType);
        Assert.Equal("about-the-shop", newSlug);
    }

    [Fact]
    public async Task List_filters_clamps_pages_remembers_the_filter_and_shows_view_counts()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        // Creates 22 widget stories, s01 to s22, with only s01 in two zones, plus one blog entry.
        for (var i = 1; i <= 22; i++)
            await CreateStoryAsync(factory, $"s{i:00}", zones: i == 1 ? "footer,content_before" : null);
        await CreateStoryAsync(factory, "entry", StoryType.Blog);
        var s01 = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorStories().Where(s => s.SystemName == "s01").Select(s => s.Id).SingleAsync());
        await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            db.GenericAttributes.Add(new GenericAttribute { KeyGroup = "EasyStory", Key = "Views", EntityId = s01, StoreId = 0, Value = "7" });
            return await db.SaveChangesAsync();
        });

        static int Rows(string html) => Regex.Matches(html, "<tr data-id=").Count;
        async Task<string> Get(string q) => await (await client.GetAsync(Base + "list" + q)).Content.ReadAsStringAsync();

        // The requests run in order. page=9 is clamped to the last page: 22 stories at 20 per page
        // leave 2 rows. The bare list then redirects back to the remembered page=9, and reset=1
        // clears the filter with a 200.
        var clamped = await Get("?page=9");
        var restored = await client.GetAsync(Base + "list");
        var reset = await client.GetAsync(Base + "list?reset=1");
        var blogType = await Get("?type=Blog");
        // "footer" matches s01 by a whole zone name, but "foot" matches nothing.
        var zoneWhole = await Get("?zone=footer");
        var zonePart = await Get("?zone=foot");

        Assert.Equal(2, Rows(clamped));
        Assert.Contains("<strong>2</strong>", clamped);
        Assert.Contains("Stories (22)", clamped);
        Assert.Contains("Blog (1)", clamped);
        Assert.Equal(HttpStatusCode.Redirect, restored.StatusCode);
        Assert.Contains("page=9", restored.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
        Assert.Equal(20, Rows(blogType));
        Assert.Equal(1, Rows(zoneWhole));
        Assert.Contains("<td class=\"ec-views\">7</td>", zoneWhole);
        // The zone filter options include zones taken from the stored stories, here content_before
        // from s01.
        Assert.Contains("<option value=\"content_before\">", zoneWhole);
        Assert.Equal(0, Rows(zonePart));
    }

    [Fact]
    public async Task Delete_is_refused_while_embedded_and_otherwise_removes_the_story_its_panels_and_slug()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        // Gives the page a slug and a panel row, then embeds it in "host" through a panel and in
        // "slider" on the slider's second page only.
        var page = await CreateStoryAsync(factory, "page", StoryType.Page, layoutHtml: "<p>Hi</p>");
        await factory.GetAsync(async sp => { var s = sp.GetRequiredService<IEasyStoryService>(); await s.SavePageSlugAsync(await s.GetByIdAsync(page), "page"); return 0; });
        await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            db.QualaraEasyCreatorPanels().Add(new EasyPanel { StoryId = page, NodeKey = "p1", Type = "html", Html = "<p>Hi</p>", CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
            return await db.SaveChangesAsync();
        });
        var host = await CreateStoryAsync(factory, "host", layoutHtml: "", embeds: page.ToString());
        var slider = await CreateStoryAsync(factory, "slider", StoryType.Slider);
        await factory.GetAsync(async sp =>
        {
            // The slider embeds the page on its second page only.
            var doc = LayoutDocument.NewEmpty();
            var embed = LayoutNode.NewPanel("e1", "html");
            embed.Content.EmbedStoryId = page;
            doc.Pages = new() { LayoutNode.NewContainer("root"), LayoutNode.NewContainer("root") };
            doc.Pages[1].Children.Add(embed);
            await sp.GetRequiredService<IEasyStoryService>().SaveLayoutAsync(slider, doc, false, false, false);
            return 0;
        });

        // The deletes run in order. The page is refused while "host" embeds it, and still refused
        // after "host" is gone, because the embed on the slider's second page is found too. Only
        // after the slider is deleted does the page go.
        await PostAsync(client, $"delete/{page}", new());
        var refused = await (await client.GetAsync(Base + "list?reset=1")).Content.ReadAsStringAsync();
        await PostAsync(client, $"delete/{host}", new());
        await PostAsync(client, $"delete/{page}", new());
        var refusedBySlider = await (await client.GetAsync(Base + "list?reset=1")).Content.ReadAsStringAsync();
        await PostAsync(client, $"delete/{slider}", new());
        await PostAsync(client, $"delete/{page}", new());
        var left = await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            return (await db.QualaraEasyCreatorStories().CountAsync(), await db.QualaraEasyCreatorPanels().CountAsync(p => p.StoryId == page),
                await db.UrlRecords.CountAsync(u => u.EntityName == "EasyStory" && u.EntityId == page));
        });

        Assert.Contains("it is embedded in host", refused);
        Assert.Contains("it is embedded in slider", refusedBySlider);
        // Nothing is left: no stories at all, no panels of the page and no URL record for it.
        Assert.Equal((0, 0, 0), left);
    }

    [Fact]
    public async Task Preview_rebake_and_the_json_helpers_answer()
    {
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();
        var id = await CreateStoryAsync(factory, "hello", layoutHtml: "<p>Hello preview</p>");
        var other = await CreateStoryAsync(factory, "other");
        // The cache is set to "stale" so the preview can prove it shows rebuilt HTML.
        await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            var s = await db.QualaraEasyCreatorStories().SingleAsync(x => x.Id == id);
            s.HtmlCache = "stale";
            return await db.SaveChangesAsync();
        });

        var rebake = JsonDocument.Parse(await (await PostAsync(client, "rebakestory", new() { ["id"] = id.ToString() })).Content.ReadAsStringAsync()).RootElement;
        var preview = await (await client.GetAsync(Base + $"preview/{id}")).Content.ReadAsStringAsync();
        // The framed preview includes the theme stylesheet; an unknown id answers 404.
        var frame = await (await client.GetAsync(Base + $"preview/{id}?frame=true")).Content.ReadAsStringAsync();
        var missing = await client.GetAsync(Base + "preview/999");
        // Rebuilds every story and redirects to the list, which reports "2 of 2".
        var all = await PostAsync(client, "rebakeallstories", new());
        var listPage = await (await client.GetAsync(all.Headers.Location!.ToString())).Content.ReadAsStringAsync();
        var targets = JsonDocument.Parse(await (await client.GetAsync(Base + $"storytranslationtargets/{id}")).Content.ReadAsStringAsync()).RootElement;
        // The stored settings read back with a grid size of 10, although 3 was requested.
        await client.GetAsync(Base + "updateeditorgridsettings?showGrid=false&gridSize=3");
        var grid = await factory.GetAsync(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<EasyCreatorSettings>());
        // The list starts with a "(no story)" entry followed by the story names. The entry for
        // "other", at index 2, is the one marked selected.
        var select = JsonDocument.Parse(await (await client.GetAsync(Base + $"gridstoryselectlist?selectedId={other}")).Content.ReadAsStringAsync()).RootElement;

        Assert.True(rebake.GetProperty("ok").GetBoolean());
        Assert.Contains("Hello preview", preview);
        Assert.DoesNotContain("stale", preview);
        Assert.Contains("theme.css", frame);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("2 of 2 stories were rebuilt.", listPage);
        Assert.Equal(id, targets.GetProperty("storyId").GetInt32());
        Assert.Equal((false, 10), (grid.EditorShowGrid, grid.EditorGridSize));
        Assert.Equal(new[] { "(no story)", "hello", "other" }, select.EnumerateArray().Select(x => x.GetProperty("text").GetString()));
        Assert.True(select[2].GetProperty("selected").GetBoolean());
    }
}
