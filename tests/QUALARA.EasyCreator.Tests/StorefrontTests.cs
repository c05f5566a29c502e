/*
 * Integration tests that request storefront pages through an HTTP client from StandInFactory and
 * then check the rendered HTML and the stored data. Each test builds its own factory and seeds
 * EasyStory rows with AddStoryAsync, which runs inside a service scope from factory.GetAsync.
 * Section then cuts one region out of a page so an assertion only sees the stories of one zone.
 * View counts are read back from generic attributes under the EasyStory key group, and the rebake
 * tests poll the stored HtmlCache until a background rebuild shows up. Tests that never call
 * WithLicense check the unlicensed behaviour.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Layout;
using Smartstore.Core.Content.Menus;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Core.Seo;

namespace QUALARA.EasyCreator.Tests;

/// <summary>Storefront behind the gate: stories in zones, story pages at their slug, menu links, impressions, rebake.</summary>
public class StorefrontTests
{
    /// <summary>Adds a story whose HTML is &lt;p class="t-name"&gt;; a slug is written when given.</summary>
    private static Task<int> AddStoryAsync(StandInFactory factory, string name, Action<EasyStory> set = null, string slug = null)
        => factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            var story = new EasyStory
            {
                SystemName = name,
                Title = name,
                HtmlCache = $"<p class=\"t-{name}\">{name}</p>",
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            };
            // The callback runs after the defaults and before the first save, so a caller can
            // override any field, HtmlCache included, and the row is inserted with those values.
            set?.Invoke(story);
            db.QualaraEasyCreatorStories().Add(story);
            await db.SaveChangesAsync();
            // The slug needs the generated story id, so it is written only after the first save;
            // the second save writes out whatever SaveSlugAsync left in the context.
            if (slug != null)
            {
                await sp.GetRequiredService<IUrlService>().SaveSlugAsync(story, slug);
                await db.SaveChangesAsync();
            }
            return story.Id;
        });

    /// <summary>
    /// Returns every generic attribute of the story for store 0 as key and value, for example
    /// "Views" and the per-language "Views.en"; ToDictionaryAsync throws if a key appears twice.
    /// </summary>
    private static Task<Dictionary<string, string>> ViewAttributesAsync(StandInFactory factory, int storyId)
        => factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().GenericAttributes.AsNoTracking()
            .Where(a => a.KeyGroup == "EasyStory" && a.EntityId == storyId && a.StoreId == 0)
            .ToDictionaryAsync(a => a.Key, a => a.Value));

    /// <summary>
    /// Returns the text from the first occurrence of from up to, but not including, the next
    /// occurrence of to after it. If either marker is missing, IndexOf yields -1 and the call
    /// throws, so a missing region fails the test with an exception rather than an empty string.
    /// </summary>
    private static string Section(string html, string from, string to)
    {
        var start = html.IndexOf(from, StringComparison.Ordinal);
        var end = html.IndexOf(to, start, StringComparison.Ordinal);
        return html[start..end];
    }

    [Fact]
    public async Task Stories_render_in_their_zone_by_priority_with_their_css_stylesheet_and_served_scripts()
    {
        using var factory = new StandInFactory().WithLicense();
        // "late" is inserted first but has the higher priority number, so its position after
        // "early" shows that the order comes from Priority and not from insertion order.
        var late = await AddStoryAsync(factory, "late", s => { s.WidgetZones = "home_page_top"; s.Priority = 5; });
        var early = await AddStoryAsync(factory, "early", s =>
        {
            s.WidgetZones = "home_page_top";
            s.Priority = 1;
            s.ParallaxScrolling = true;
            s.CssCache = ".t-early{color:red}";
            // The slider class, the deferred iframe source and ParallaxScrolling are set so that
            // the page also needs the slider and parallax scripts checked below.
            s.HtmlCache = "<div class=\"t-early ec-slider\"><iframe data-ec-src=\"about:blank\"></iframe></div>";
        });
        // The footer story must stay out of the top region and appear only inside the footer.
        await AddStoryAsync(factory, "elsewhere", s => s.WidgetZones = "footer");
        var client = factory.CreateClient();

        var html = await client.GetStringAsync("/");
        // The part of the home page before the welcome heading, where the home_page_top stories
        // are expected.
        var top = Section(html, "<main", "<h1>Welcome");

        Assert.True(top.IndexOf("t-early", StringComparison.Ordinal) < top.IndexOf("t-late", StringComparison.Ordinal));
        Assert.Contains($"id=\"qualara-easycreator-{late}\"", top);
        Assert.Contains($"<style data-qualara-easycreator=\"{early}\">.t-early{{color:red}}</style>", top);
        // The wrapper carries the request language as a class; a plain request renders English.
        Assert.Contains("class=\"qualara-easycreator-story ec-lang-en\"", top);
        Assert.DoesNotContain("t-elsewhere", top);
        Assert.Contains("t-elsewhere", Section(html, "<footer", "</footer>"));

        // Captures module asset paths from href or src attributes and stops at a quote or a
        // question mark, so query strings are dropped; Distinct merges repeated tags.
        var assets = Regex.Matches(top, "(?:href|src)=\"(/Modules/QUALARA\\.EasyCreator/[^\"?]+)").Select(m => m.Groups[1].Value).Distinct().ToList();
        // Both sides are sorted, so the tag order does not matter, but the set must match exactly:
        // one asset too many or too few fails the test.
        Assert.Equal(
            new[] { "css/easycreator.css", "js/easycreator/catalog-fit.js", "js/easycreator/ec-slider.js", "js/easycreator/parallax-runtime.js" },
            assets.Select(a => a["/Modules/QUALARA.EasyCreator/".Length..]).Order());
        // Each referenced asset must be served with status 200 and a non-empty body.
        foreach (var asset in assets)
        {
            var response = await client.GetAsync(asset);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.NotEmpty(await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task Without_a_licence_no_story_renders_and_story_pages_answer_404()
    {
        using var factory = new StandInFactory();
        await AddStoryAsync(factory, "widget", s => s.WidgetZones = "home_page_top");
        // A page story with a slug, so the unlicensed case can also be checked at a story URL.
        await AddStoryAsync(factory, "page", s => s.StoryType = StoryType.Page, slug: "about-us");
        var client = factory.CreateClient();

        var home = await client.GetAsync("/");

        Assert.Equal(HttpStatusCode.OK, home.StatusCode);
        // The home page itself still renders with 200; only the story wrappers are absent.
        Assert.DoesNotContain("qualara-easycreator-story", await home.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/about-us")).StatusCode);
    }

    [Fact]
    public async Task Target_patterns_pick_the_pages_a_story_shows_on()
    {
        using var factory = new StandInFactory().WithLicense();
        // Null means no restriction. The other entries test separators and forms:
        // newline-separated and comma-separated lists, a pattern without a leading slash, a "~/"
        // form with a trailing slash, and an invalid regex. The assertions below require the
        // invalid one to show nowhere.
        foreach (var (name, targets) in new[]
        {
            ("all", null),
            ("products", "^/product/"),
            ("lines", "/nothing\r\n^category/\\d+$"),
            ("commas", "/nothing, ~/product/1/"),
            ("broken", "(["),
        })
        {
            await AddStoryAsync(factory, name, s => { s.WidgetZones = "content_before"; s.Targets = targets; });
        }
        var client = factory.CreateClient();

        var product = await client.GetStringAsync("/product/1");
        var category = await client.GetStringAsync("/category/1");

        foreach (var name in new[] { "all", "products", "commas" })
            Assert.Contains($"t-{name}\"", product);
        foreach (var name in new[] { "lines", "broken" })
            Assert.DoesNotContain($"t-{name}\"", product);
        foreach (var name in new[] { "all", "lines" })
            Assert.Contains($"t-{name}\"", category);
        foreach (var name in new[] { "products", "commas", "broken" })
            Assert.DoesNotContain($"t-{name}\"", category);
    }

    [Fact]
    public async Task Only_published_stories_inside_their_window_and_listing_the_zone_by_its_whole_name_show()
    {
        using var factory = new StandInFactory().WithLicense();
        var now = DateTime.UtcNow;
        await AddStoryAsync(factory, "started", s => { s.WidgetZones = "home_page_bottom"; s.PublishFromUtc = now.AddMinutes(-1); });
        await AddStoryAsync(factory, "soon", s => { s.WidgetZones = "home_page_bottom"; s.PublishFromUtc = now.AddMinutes(1); });
        await AddStoryAsync(factory, "running", s => { s.WidgetZones = "home_page_bottom"; s.PublishUntilUtc = now.AddMinutes(1); });
        await AddStoryAsync(factory, "ended", s => { s.WidgetZones = "home_page_bottom"; s.PublishUntilUtc = now.AddMinutes(-1); });
        await AddStoryAsync(factory, "draft", s => { s.WidgetZones = "home_page_bottom"; s.IsPublished = false; });
        // This value has surrounding spaces and different casing, and the story must still show in
        // home_page_bottom. The zone list is therefore trimmed and compared without regard to
        // case.
        await AddStoryAsync(factory, "listed", s => s.WidgetZones = " Home_Page_Bottom ,footer_links");
        // "home_page_bottom_extra" must not match home_page_bottom, so a zone counts only when it
        // is named in full and never as a prefix.
        await AddStoryAsync(factory, "longer", s => s.WidgetZones = "home_page_bottom_extra, my_footer");

        var html = await factory.CreateClient().GetStringAsync("/");
        // The region from the home product section up to the end of main, where the bottom zone
        // renders.
        var bottom = Section(html, "<section class=\"home-products\"", "</main>");

        foreach (var name in new[] { "started", "running", "listed" })
            Assert.Contains($"t-{name}\"", bottom);
        // Excluded stories are checked against the whole page, so they must not turn up in any
        // other zone either.
        foreach (var name in new[] { "soon", "ended", "draft", "longer" })
            Assert.DoesNotContain($"t-{name}\"", html);
    }

    [Fact]
    public async Task An_admin_gets_the_edit_overlay_uncounted_a_guest_is_counted_once_per_request_and_the_flush_sums_up()
    {
        using var factory = new StandInFactory().WithLicense();
        // The story sits in two zones, so one home request renders it twice. This is asserted by
        // the two matching ids below.
        var id = await AddStoryAsync(factory, "both", s => s.WidgetZones = "content_before,footer");
        await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            // Seeds five earlier views, so the expected total adds to an existing count rather
            // than starting at zero.
            db.GenericAttributes.Add(new Smartstore.Core.Common.GenericAttribute { KeyGroup = "EasyStory", Key = "Views", EntityId = id, StoreId = 0, Value = "5" });
            return await db.SaveChangesAsync();
        });
        var guest = factory.CreateClient();
        var admin = await factory.CreateAdminClientAsync();

        // The guest makes two requests, home and a category page, and the admin makes one. The
        // counter service is disposed right after, before any count is read.
        var guestHtml = await guest.GetStringAsync("/");
        await guest.GetStringAsync("/category/1");
        var adminHtml = await admin.GetStringAsync("/");
        ((IDisposable)factory.Services.GetRequiredService<IStoryImpressionCounter>()).Dispose();

        var overlay = $"href=\"/admin/crseasycreator/story/editor/{id}\"";
        Assert.Equal(2, Regex.Matches(guestHtml, $"id=\"qualara-easycreator-{id}\"").Count);
        Assert.DoesNotContain("cc-is-admin", guestHtml);
        Assert.DoesNotContain(overlay, guestHtml);
        Assert.Contains("cc-is-admin", adminHtml);
        Assert.Contains(overlay, adminHtml);

        // Worked total: 5 seeded plus one per guest request gives 7, even though the story
        // appeared twice on the home page. The admin request adds nothing. "Views.en" starts empty
        // and holds only the two new English views.
        var views = await ViewAttributesAsync(factory, id);
        Assert.Equal("7", views["Views"]);
        Assert.Equal("2", views["Views.en"]);
        var list = await admin.GetStringAsync("/admin/crseasycreator/story/list");
        // The admin list shows the same stored total.
        Assert.Contains("<td class=\"ec-views\">7</td>", list);
    }

    [Fact]
    public async Task A_page_story_answers_at_its_slug_in_the_layout_with_its_meta_data_and_counts_the_view()
    {
        using var factory = new StandInFactory().WithLicense();
        var id = await AddStoryAsync(factory, "about", s =>
        {
            s.StoryType = StoryType.Page;
            s.MetaTitle = "About the shop";
            s.MetaDescription = "All about us";
            s.MetaKeywords = "shop, about";
            s.HtmlId = "about-page";
            s.BodyCssClass = "page-about";
            s.CssCache = ".t-about{margin:0}";
        }, slug: "about-us");

        var response = await factory.CreateClient().GetAsync("/about-us");
        var html = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("<title>About the shop</title>", html);
        Assert.Contains("<meta name=\"description\" content=\"All about us\" />", html);
        Assert.Contains("<meta name=\"keywords\" content=\"shop, about\" />", html);
        Assert.Contains("<body class=\"page-about\">", html);
        Assert.Contains("id=\"about-page\"", html);
        Assert.Contains("<p class=\"t-about\">about</p>", html);
        Assert.Contains($"<style data-qualara-easycreator=\"{id}\">.t-about{{margin:0}}</style>", html);
        Assert.Contains("/Modules/QUALARA.EasyCreator/css/easycreator.css", html);
        Assert.Contains("Stand-in shop", html);
        // The single page request counted one view; no attribute was seeded beforehand.
        Assert.Equal("1", (await ViewAttributesAsync(factory, id))["Views"]);

        // Live catalog blocks of a page are rendered by their components, not left as placeholders.
        var block = new QUALARA.EasyCreator.Services.Catalog.CatalogPanelConfig { Kind = "newsletter" }.ToBase64();
        // The placeholder carries a base64 newsletter panel config. The page response must contain
        // the rendered form and no placeholder left over.
        await AddStoryAsync(factory, "news", s => { s.StoryType = StoryType.Page; s.HtmlCache = $"<div class=\"ec-catalog-ph\" data-ec-cfg=\"{block}\">Newsletter</div>"; }, slug: "news");
        var news = await factory.CreateClient().GetStringAsync("/news");
        Assert.Contains("class=\"ec-newsletter-form\"", news);
        Assert.DoesNotContain("ec-catalog-ph", news);
    }

    [Fact]
    public async Task Story_pages_unpublished_outside_their_window_of_another_type_or_blog_without_its_gate_answer_404()
    {
        using var factory = new StandInFactory().WithLicense();
        var now = DateTime.UtcNow;
        await AddStoryAsync(factory, "open", s => s.StoryType = StoryType.Page, slug: "open");
        await AddStoryAsync(factory, "hidden", s => { s.StoryType = StoryType.Page; s.IsPublished = false; }, slug: "hidden");
        await AddStoryAsync(factory, "soon", s => { s.StoryType = StoryType.Page; s.PublishFromUtc = now.AddMinutes(1); }, slug: "soon");
        await AddStoryAsync(factory, "gone", s => { s.StoryType = StoryType.Page; s.PublishUntilUtc = now.AddMinutes(-1); }, slug: "gone");
        // A widget story and a blog story with slugs both answer 404 in this setup, because only
        // Page stories are served at a slug here.
        await AddStoryAsync(factory, "widget", s => s.StoryType = StoryType.Widget, slug: "widget");
        await AddStoryAsync(factory, "entry", s => s.StoryType = StoryType.Blog, slug: "entry");
        var client = factory.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/open")).StatusCode);
        foreach (var slug in new[] { "hidden", "soon", "gone", "widget", "entry", "no-such-page" })
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/" + slug)).StatusCode);
    }

    [Fact]
    public async Task The_menu_shows_easycreator_page_links_resolved_through_the_link_provider()
    {
        using var factory = new StandInFactory().WithLicense();
        // Menu links are set as link expressions that use the crseasycreator-page schema and a
        // system name. The draft and the missing name must produce no link.
        factory.Settings["StandIn:MenuLinks:0"] = "crseasycreator-page:about";
        factory.Settings["StandIn:MenuLinks:1"] = "crseasycreator-page:draft";
        factory.Settings["StandIn:MenuLinks:2"] = "crseasycreator-page:missing";
        await AddStoryAsync(factory, "about", s => { s.StoryType = StoryType.Page; s.Title = "About us"; }, slug: "about-us");
        await AddStoryAsync(factory, "draft", s => { s.StoryType = StoryType.Page; s.Title = "Draft page"; s.IsPublished = false; }, slug: "draft-page");
        var client = factory.CreateClient();

        var html = await client.GetStringAsync("/");

        // The link text is the story Title, and the href is its slug.
        Assert.Contains("<a class=\"menubar-link\" href=\"/about-us\">About us</a>", html);
        Assert.DoesNotContain("Draft page", html);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/about-us")).StatusCode);
    }

    [Fact]
    public async Task The_link_provider_resolves_pages_by_id_or_system_name_with_their_status_and_leaves_other_schemas()
    {
        // No licence here: the expectations show the provider resolves links without one.
        using var factory = new StandInFactory();
        var page = await AddStoryAsync(factory, "about", s => { s.StoryType = StoryType.Page; s.Title = "About us"; });
        await AddStoryAsync(factory, "draft", s => { s.StoryType = StoryType.Page; s.IsPublished = false; });
        // "teaser" has no StoryType set, and the results expect it to resolve like a missing page,
        // both by id and by name.
        var widget = await AddStoryAsync(factory, "teaser");

        var results = await factory.GetAsync(async sp =>
        {
            var provider = sp.GetServices<ILinkProvider>().OfType<EasyCreatorPageLinkProvider>().Single();
            var list = new List<LinkTranslationResult>();
            // The result indices follow this order: 0 by id, 1 by system name with a mixed-case
            // schema, 2 the draft, 3 to 5 the widget by id, the widget by name and a missing name,
            // and 6 a foreign schema.
            foreach (var e in new[] { $"crseasycreator-page:{page}", "CRSEasyCreator-Page:about", "crseasycreator-page:draft",
                                      $"crseasycreator-page:{widget}", "crseasycreator-page:teaser", "crseasycreator-page:missing", "topic:about" })
                list.Add(await provider.TranslateAsync(LinkExpression.Parse(e), 0, 0));
            return list;
        });

        Assert.Equal(LinkStatus.Ok, results[0].Status);
        // The summary reports the id, the system name as Name, the Title, and the entity name
        // EasyStory.
        Assert.Equal((page, "about", "About us", "EasyStory"), (results[0].EntitySummary.Id, results[0].EntitySummary.Name, results[0].EntitySummary.Title, results[0].EntityName));
        Assert.Equal(new[] { "Title" }, results[0].EntitySummary.LocalizedPropertyNames);
        Assert.Equal((LinkStatus.Ok, page), (results[1].Status, results[1].EntitySummary.Id));
        // An unpublished page resolves as Hidden rather than NotFound.
        Assert.Equal(LinkStatus.Hidden, results[2].Status);
        foreach (var notFound in results.Skip(3).Take(3))
            Assert.Equal((LinkStatus.NotFound, (LinkTranslatorEntitySummary)null), (notFound.Status, notFound.EntitySummary));
        // A foreign schema yields null instead of a NotFound result.
        Assert.Null(results[6]);
    }

    [Fact]
    public async Task Saving_a_panel_translation_rebakes_the_story_a_few_seconds_later()
    {
        using var factory = new StandInFactory().WithLicense();
        // Seeds a story whose layout holds one html panel "p1", plus the matching EasyPanel row,
        // and returns their ids with the id of the German language.
        var (storyId, panelId, de) = await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            var doc = LayoutDocument.NewEmpty();
            var node = LayoutNode.NewPanel("p1", "html");
            node.Content.Html = "<p>Hello</p>";
            doc.Root.Children.Add(node);
            var story = new EasyStory { SystemName = "rebake", WidgetZones = "home_page_top", LayoutJson = LayoutJsonIo.Serialize(doc), HtmlCache = "<p>Hello</p>" };
            db.QualaraEasyCreatorStories().Add(story);
            await db.SaveChangesAsync();
            var panel = new EasyPanel { StoryId = story.Id, NodeKey = "p1", Type = "html", Html = "<p>Hello</p>" };
            db.QualaraEasyCreatorPanels().Add(panel);
            await db.SaveChangesAsync();
            return (story.Id, panel.Id, (await db.Languages.SingleAsync(l => l.UniqueSeoCode == "de")).Id);
        });

        // Applies a change in its own scope and saves it, then reads HtmlCache up to 60 times, 250
        // ms apart (about 15 seconds), until done accepts it. Each read uses a fresh scope with
        // AsNoTracking, so a tracked copy cannot hide the update. If the check never passes,
        // TimeoutException is thrown.
        async Task<string> SaveAndWaitAsync(Action<SmartDbContext> change, Func<string, bool> done)
        {
            await factory.GetAsync(async sp =>
            {
                var db = sp.GetRequiredService<SmartDbContext>();
                change(db);
                return await db.SaveChangesAsync();
            });
            for (var i = 0; i < 60; i++)
            {
                var html = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorStories()
                    .AsNoTracking().Where(s => s.Id == storyId).Select(s => s.HtmlCache).SingleAsync());
                if (done(html))
                    return html;
                await Task.Delay(250);
            }
            throw new TimeoutException("The story was not rebaked.");
        }

        // Inserting a German panel translation must lead to baked HTML that wraps the German text
        // in a data-ec-lang="de" block.
        await SaveAndWaitAsync(db => db.LocalizedProperties.Add(new LocalizedProperty
            { LocaleKeyGroup = "EasyPanel", LocaleKey = "Html", EntityId = panelId, LanguageId = de, LocaleValue = "<p>Hallo Welt</p>" }),
            html => html.Contains("<div data-ec-lang=\"de\"><p>Hallo Welt</p></div>"));
        await SaveAndWaitAsync(db => db.LocalizedProperties.Single(p => p.LocaleKeyGroup == "EasyPanel" && p.EntityId == panelId).LocaleValue = "<p>Servus</p>",
            html => html.Contains("<p>Servus</p>"));
        // The German page is fetched between the update and the delete, while the "Servus" text is
        // baked in.
        var german = await factory.CreateClient().GetStringAsync("/?lang=de");
        // After the delete, the rebuilt HTML drops the translation but keeps the base "Hello"
        // text.
        var deleted = await SaveAndWaitAsync(db => db.LocalizedProperties.Remove(db.LocalizedProperties.Single(p => p.LocaleKeyGroup == "EasyPanel" && p.EntityId == panelId)),
            html => !html.Contains("Servus"));

        Assert.Contains("class=\"qualara-easycreator-story ec-lang-de\"", german);
        Assert.Contains("<div data-ec-lang=\"de\"><p>Servus</p></div>", german);
        Assert.Contains("<p>Hello</p>", deleted);
    }

    [Fact]
    public async Task The_save_hook_queues_only_EasyPanel_Html_translations_on_insert_update_and_delete()
    {
        // The recording queue replaces IStoryRebakeQueue, so the ids the save hook enqueues can be
        // inspected.
        var queue = new RecordingQueue();
        using var factory = new StandInFactory().WithServices(s => s.AddSingleton<IStoryRebakeQueue>(queue));

        await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            // The entity ids 11 to 15 tag each row. Only row 11 has exactly the group EasyPanel
            // and the key Html; row 14 differs only in case, so it shows the match is
            // case-sensitive.
            var rows = new[] { ("EasyPanel", "Html", 11), ("EasyPanel", "Title", 12), ("EasyStory", "Html", 13), ("easypanel", "html", 14), ("Product", "Html", 15) }
                .Select(r => new LocalizedProperty { LocaleKeyGroup = r.Item1, LocaleKey = r.Item2, EntityId = r.Item3, LanguageId = 2, LocaleValue = "a" })
                .ToList();
            db.LocalizedProperties.AddRange(rows);
            await db.SaveChangesAsync();
            // Changing every value and saving again produces updates for all five rows.
            rows.ForEach(r => r.LocaleValue = "b");
            await db.SaveChangesAsync();
            db.LocalizedProperties.RemoveRange(rows);
            return await db.SaveChangesAsync();
        });

        // One enqueue each for the insert, the update and the delete, all for panel 11.
        Assert.Equal(new[] { 11, 11, 11 }, queue.Panels);
    }

    /// <summary>
    /// Records panel ids in call order and ignores story enqueues.
    /// </summary>
    private sealed class RecordingQueue : IStoryRebakeQueue
    {
        public List<int> Panels { get; } = new();
        public void EnqueuePanel(int panelId) => Panels.Add(panelId);
        public void EnqueueStory(int storyId) { }
    }
}
