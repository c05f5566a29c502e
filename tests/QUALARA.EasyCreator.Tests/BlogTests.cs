/*
 * Tests the public blog end to end and the BlogTextExtensions helpers that it uses. Each page test
 * opens a StandInFactory, seeds EasyStory rows through the factory's services with AddEntryAsync,
 * and then fetches storefront HTML with a client. Titles and Heading pull the entry headings and
 * the page heading out of that HTML, so the asserts compare order and text rather than whole
 * markup. The theories at the end call the helpers on their own: ParseTags, SlugifyTag,
 * GetExcerptOrAuto, ExtractFirstImageUrl and FilterByTag.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Extensions;
using Smartstore.Core.Data;
using Smartstore.Core.Seo;
using Smartstore.Engine;
using Smartstore.Engine.Modularity;
using Smartstore.IO;

namespace QUALARA.EasyCreator.Tests;

/// <summary>Public blog behind the licence and the blog gate: list, by tag, by month, menu link; BlogTextExtensions' rules.</summary>
public class BlogTests
{
    /// <summary>
    /// The href is in single quotes, so the DoesNotContain checks for "/blog'" match this menu link
    /// and no other link to the blog.
    /// </summary>
    private const string MenuLink = "<a class='menubar-link' href='/blog'>Blog</a>";

    /// <summary>
    /// Both gates are open here: the licence, and the blog gate set to true. The 404 theory below
    /// drops one or the other.
    /// </summary>
    private static StandInFactory Open() => new StandInFactory().WithLicense().WithBlogGate(true);

    /// <summary>
    /// Seeds one published blog story named, titled and texted after name, and returns its saved
    /// id. The optional set callback can change any of these defaults before the save.
    /// </summary>
    private static Task<int> AddEntryAsync(StandInFactory factory, string name, DateTime publishedOn, string tags = null, Action<EasyStory> set = null)
        => factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            var story = new EasyStory
            {
                SystemName = name,
                Title = name,
                StoryType = StoryType.Blog,
                BlogPublishedOnUtc = publishedOn,
                Tags = tags,
                HtmlCache = $"<p>{name} text</p>",
                CreatedOnUtc = new DateTime(2020, 1, 1),
                UpdatedOnUtc = DateTime.UtcNow
            };
            // Runs after the defaults are assigned, so a test can turn the row into a draft, a
            // page or a store-limited entry.
            set?.Invoke(story);
            db.QualaraEasyCreatorStories().Add(story);
            await db.SaveChangesAsync();
            return story.Id;
        });

    /// <summary>
    /// Yields each entry heading's link text in page order. A title that holds markup would not
    /// match.
    /// </summary>
    private static List<string> Titles(string html)
        => Regex.Matches(html, "<h2><a href=\"[^\"]*\">([^<]+)</a></h2>").Select(m => m.Groups[1].Value).ToList();

    /// <summary>
    /// Returns an empty string when the page has no h1.
    /// </summary>
    private static string Heading(string html) => Regex.Match(html, "<h1>([^<]*)</h1>").Groups[1].Value;

    [Fact]
    public async Task The_blog_lists_published_entries_newest_first_ten_a_page_with_excerpt_image_tags_link_and_sidebar()
    {
        using var factory = Open();
        for (var i = 1; i <= 12; i++)
        {
            var n = i;
            // Entry n is dated 2024-01-01 plus 7·(n−1) days. That puts entry01–05 in January (5
            // entries), entry06–09 in February (4) and entry10–12 in March (3). Every third entry
            // (3, 6, 9, 12) also carries Summer Sale, which gives the count of 4.
            await AddEntryAsync(factory, $"entry{n:00}", new DateTime(2024, 1, 1).AddDays(7 * (n - 1)), n % 3 == 0 ? "Summer Sale, News" : "News", s =>
            {
                if (n == 12) s.Excerpt = "Own excerpt";
                // 80 repetitions of "word " make 400 characters of text, so the automatic excerpt
                // has to be cut. The style block must not end up in it, and the img supplies the
                // list image.
                if (n == 11) s.HtmlCache = "<style>.x{}</style><p>" + string.Concat(Enumerable.Repeat("word ", 80)) + "</p><img src=\"/media/11.jpg\" />";
                // entry10 has no img, so its image can only come from the url() in its CSS.
                if (n == 10) s.CssCache = ".x{background:url('/media/10.png')}";
            });
        }
        // Each of the five rows fails exactly one visibility rule. All are dated in March and
        // tagged News, so any leak would also break the March (3) and News (12) sidebar counts.
        var hiddenDate = new DateTime(2024, 3, 30);
        await AddEntryAsync(factory, "draft", hiddenDate, "News", s => s.IsPublished = false);
        await AddEntryAsync(factory, "future", hiddenDate, "News", s => s.PublishFromUtc = DateTime.UtcNow.AddDays(1));
        await AddEntryAsync(factory, "expired", hiddenDate, "News", s => s.PublishUntilUtc = DateTime.UtcNow.AddDays(-1));
        await AddEntryAsync(factory, "page", hiddenDate, "News", s => s.StoryType = StoryType.Page);
        await AddEntryAsync(factory, "elsewhere", hiddenDate, "News", s => s.LimitedToStores = true);
        var client = factory.CreateClient();

        var first = await client.GetStringAsync("/blog");
        var second = await client.GetStringAsync("/blog?pagenumber=2");

        // Ten entries a page, newest first: page 1 holds entry12 down to entry03, page 2 holds
        // entry02 and entry01.
        Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(i => $"entry{i:00}"), Titles(first));
        Assert.Equal(new[] { "entry02", "entry01" }, Titles(second));
        Assert.Equal("Blog", Heading(first));
        Assert.Contains("<p class=\"ec-blog-excerpt\">Own excerpt</p>", first);
        // The pattern picks entry11's excerpt, because the other excerpts start with "Own" or
        // "entry". The excerpt is decoded first because its ellipsis may be sent as an HTML
        // entity.
        var cut = WebUtility.HtmlDecode(Regex.Match(first, "<p class=\"ec-blog-excerpt\">(word[^<]*)</p>").Groups[1].Value);
        // 321 allows for 320 characters of text plus the ellipsis.
        Assert.True(cut.EndsWith("word…") && cut.Length <= 321, cut);
        Assert.Contains("src=\"/media/11.jpg\"", first);
        Assert.Contains("src=\"/media/10.png\"", first);
        Assert.Contains("<time datetime=\"2024-03-18\">", first);
        Assert.Contains("<a href=\"/blog/tag/summer-sale\">Summer Sale</a>", first);
        Assert.Contains("<a href=\"/blog/month/2024-3\">March</a> (3)", first);
        Assert.Contains("<a href=\"/blog/month/2024-2\">February</a> (4)", first);
        Assert.Contains("<a href=\"/blog/month/2024-1\">January</a> (5)", first);
        Assert.Contains("<a href=\"/blog/tag/news\">News</a> (12)", first);
        Assert.Contains("<a href=\"/blog/tag/summer-sale\">Summer Sale</a> (4)", first);
        Assert.Contains("href=\"/blog?pagenumber=2\"", first);
        Assert.Contains("href=\"/blog?pagenumber=1\"", second);

        // Entries without a slug get one; the link leads to the entry's story page.
        Assert.Contains("<h2><a href=\"/entry12\">entry12</a></h2>", first);
        // Exactly 12 slugs: every listed entry on both pages got one, and none of the five hidden
        // rows did.
        var slugs = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().UrlRecords.CountAsync(u => u.EntityName == "EasyStory"));
        Assert.Equal(12, slugs);
        // The slug created for entry11 resolves to its story page, which renders the story's HTML.
        var page = await client.GetAsync("/entry11");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("word word", await page.Content.ReadAsStringAsync());
    }

    /// <summary>Baked text of a story with English and German, as the composer writes it (nested divs, a button bar).</summary>
    internal const string TwoLanguageHtml = "<div class=\"ec-node\"><div class=\"ec-loc\"><div data-ec-lang=\"en\"><p>Our coats</p><div><p>Warm wool</p></div></div><div data-ec-lang=\"de\"><p>Unsere Mäntel</p><div><p>Warme Wolle</p></div></div></div></div>"
        + "<div class=\"ec-loc ec-loc-btn\"><div data-ec-lang=\"en\"><a>Shop now</a></div><div data-ec-lang=\"de\"><a>Jetzt kaufen</a></div></div>";

    [Fact]
    public async Task A_two_language_entry_without_excerpt_is_teased_with_its_first_language_only()
    {
        using var factory = Open();
        // No tags argument is passed, so this entry is untagged.
        await AddEntryAsync(factory, "coats", new DateTime(2024, 1, 1), set: s => s.HtmlCache = TwoLanguageHtml);

        var list = await factory.CreateClient().GetStringAsync("/blog");

        // Only the en blocks are used: the text of nested elements and of the separate button bar
        // is joined with single spaces, and the de text is left out.
        Assert.Contains("<p class=\"ec-blog-excerpt\">Our coats Warm wool Shop now</p>", list);
    }

    [Fact]
    public async Task Entries_are_listed_by_tag_slug_and_by_month_and_a_bad_month_shows_the_whole_list()
    {
        using var factory = Open();
        // dec and mar1 sit just outside February on either side, and feb29 falls in the last
        // second of February 2024. They test the month bounds.
        await AddEntryAsync(factory, "dec", new DateTime(2023, 12, 31));
        await AddEntryAsync(factory, "feb10", new DateTime(2024, 2, 10), "Summer Sale");
        // The semicolon splits the tags. Outdoor and outdoor share one slug, so /blog/tag/outdoor
        // lists both mar1 and feb29.
        await AddEntryAsync(factory, "feb29", new DateTime(2024, 2, 29, 23, 59, 59), "Summer Sale; outdoor");
        await AddEntryAsync(factory, "mar1", new DateTime(2024, 3, 1), "Outdoor");
        var client = factory.CreateClient();
        var all = new[] { "mar1", "feb29", "feb10", "dec" };

        var tag = await client.GetStringAsync("/blog/tag/summer-sale");
        Assert.Equal(new[] { "feb29", "feb10" }, Titles(tag));
        // The heading shows the tag as it was written, not its slug.
        Assert.Equal("Summer Sale", Heading(tag));
        Assert.Equal(new[] { "mar1", "feb29" }, Titles(await client.GetStringAsync("/blog/tag/outdoor")));

        var february = await client.GetStringAsync("/blog/month/2024-2");
        Assert.Equal(new[] { "feb29", "feb10" }, Titles(february));
        Assert.Equal("February 2024", Heading(february));
        Assert.Equal(new[] { "mar1" }, Titles(await client.GetStringAsync("/blog/month/2024-3")));

        // Month 13, month 0, a non-number, a missing month, and years 1899 and 3001 are all
        // refused. A refused month falls back to the full list under the plain "Blog" heading.
        foreach (var bad in new[] { "2024-13", "2024-0", "x", "2024", "1899-12", "3001-1" })
        {
            var html = await client.GetStringAsync("/blog/month/" + bad);
            Assert.Equal(all, Titles(html));
            Assert.Equal("Blog", Heading(html));
        }
        // Years 1900 and 3000 are still accepted: the page shows no entries and a month-and-year
        // heading.
        foreach (var (edge, heading) in new[] { ("1900-1", "January 1900"), ("3000-12", "December 3000") })
        {
            var html = await client.GetStringAsync("/blog/month/" + edge);
            Assert.Empty(Titles(html));
            Assert.Equal(heading, Heading(html));
        }
    }

    [Fact]
    public async Task Storefront_get_pages_show_the_blog_menu_link_and_ajax_requests_do_not()
    {
        using var factory = Open();
        var client = factory.CreateClient();

        var home = await client.GetStringAsync("/");
        var product = await client.GetStringAsync("/product/1");
        // With X-Requested-With set, the page still renders its menubar, but the blog link is left
        // out of it.
        var ajax = new HttpRequestMessage(HttpMethod.Get, "/");
        ajax.Headers.Add("X-Requested-With", "XMLHttpRequest");
        var ajaxHtml = await (await client.SendAsync(ajax)).Content.ReadAsStringAsync();

        Assert.Contains(MenuLink, home);
        Assert.Contains(MenuLink, product);
        Assert.Contains("<nav class=\"menubar\">", ajaxHtml);
        Assert.DoesNotContain("/blog'", ajaxHtml);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task With_a_gate_closed_the_blog_answers_404_and_shows_no_menu_link(bool licensed)
    {
        // Either no licence (blog gate open), or the licence without the blog unlock (the module's own gate).
        using var factory = licensed ? new StandInFactory().WithLicense() : new StandInFactory().WithBlogGate(true);
        await AddEntryAsync(factory, "entry", new DateTime(2024, 1, 1));
        var client = factory.CreateClient();

        // All three blog routes, list, tag and month, must answer 404.
        foreach (var path in new[] { "/blog", "/blog/tag/news", "/blog/month/2024-1" })
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(path)).StatusCode);
        Assert.DoesNotContain("/blog'", await client.GetStringAsync("/"));
    }

    [Fact]
    public async Task With_another_blog_module_installed_the_blog_moves_to_easyblog()
    {
        using var factory = Open().WithServices(s =>
        {
            // Takes the last IApplicationContext registration, the one that resolution returns,
            // and wraps it. Registering the wrapper afterwards makes it the new last, so the
            // wrapper wins. The cast requires the host's context to be registered as an instance.
            var host = (IApplicationContext)s.Last(d => d.ServiceType == typeof(IApplicationContext)).ImplementationInstance;
            s.AddSingleton<IApplicationContext>(new OtherBlogInstalled(host));
        });
        await AddEntryAsync(factory, "entry", new DateTime(2024, 1, 1), "News");
        var client = factory.CreateClient();

        // With a Smartstore.Blog module reported installed, the list, its tag and month links and
        // the menu link all move under /easyblog, and /blog answers 404.
        var list = await client.GetStringAsync("/easyblog");

        Assert.Equal(new[] { "entry" }, Titles(list));
        Assert.Contains("<a href=\"/easyblog/tag/news\">News</a>", list);
        Assert.Contains("<a class='menubar-link' href='/easyblog'>Blog</a>", list);
        Assert.Equal(new[] { "entry" }, Titles(await client.GetStringAsync("/easyblog/month/2024-1")));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/blog")).StatusCode);
    }

    [Theory]
    [InlineData(null, new string[0])]
    [InlineData(" , ;", new string[0])]
    [InlineData("Summer Sale, news;News\nOutdoor ,", new[] { "Summer Sale", "news", "Outdoor" })]
    public void Tags_are_split_at_commas_semicolons_and_lines_and_kept_once(string raw, string[] expected)
        => Assert.Equal(expected, raw.ParseTags());

    [Theory]
    [InlineData("Summer Sale!", "summer-sale")]
    [InlineData("  Über Größe  ", "uber-grosse")]
    [InlineData("C# & .NET 10", "c-net-10")]
    [InlineData("summer-sale", "summer-sale")]
    [InlineData(" -- !! ", "")]
    [InlineData(null, "")]
    public void Tag_slugs_are_lower_case_letters_digits_and_single_hyphens(string tag, string slug)
        => Assert.Equal(slug, tag.SlugifyTag());

    [Theory]
    [InlineData("  Own  ", "<p>ignored</p>", 10, "Own")]
    [InlineData(null, "<style>p{}</style><p>Fish &amp; chips</p><script>x()</script>", 320, "Fish & chips")]
    [InlineData("", "<p>one two three four five</p>", 12, "one two…")]
    [InlineData(null, "<p>abcdefghijklmnop qr</p>", 10, "abcdefghij…")]
    [InlineData(null, "<div><img src=\"a.png\" /></div>", 320, null)]
    [InlineData(null, null, 320, null)]
    public void The_excerpt_is_the_own_one_or_cut_from_the_html_text(string excerpt, string html, int max, string expected)
        => Assert.Equal(expected, excerpt.GetExcerptOrAuto(html, max));

    [Theory]
    [InlineData("<p style=\"background:url(bg.png)\"></p><img class=\"x\" src=\"/a.jpg?w=1&amp;h=2\">", null, "/a.jpg?w=1&h=2")]
    [InlineData("<p>no image</p>", ".hero { background-image: url( \"/img/hero.webp\" ) }", "/img/hero.webp")]
    [InlineData("<div style='background:url(/inline.png)'></div>", ".x{background:url(/css.png)}", "/inline.png")]
    [InlineData("<p>none</p>", ".x{color:red}", null)]
    [InlineData(null, null, null)]
    public void The_first_image_comes_from_an_img_else_from_a_css_url(string html, string css, string expected)
        => Assert.Equal(expected, BlogTextExtensions.ExtractFirstImageUrl(html, css));

    [Theory]
    [InlineData("summer-sale", new[] { 1, 2 })]
    [InlineData("Summer Sale", new[] { 1, 2 })]
    [InlineData("outdoor", new[] { 2 })]
    [InlineData("summer", new int[0])]
    public void The_tag_filter_keeps_rows_with_a_tag_of_that_slug(string tag, int[] expected)
    {
        // Both a slug and a tag name are matched on the slug of each parsed tag. Row 2's "SUMMER
        // sale" therefore matches, while row 4's "summersale" does not, and neither does "summer",
        // because it is not a whole slug. The null row matches nothing.
        var rows = new[] { (1, "Summer Sale"), (2, "news, SUMMER sale; Outdoor"), (3, null), (4, "summersale") };
        Assert.Equal(expected, rows.FilterByTag(r => r.Item2, tag).Select(r => r.Item1));
    }

    /// <summary>The host's application context with another blog module installed.</summary>
    private sealed class OtherBlogInstalled(IApplicationContext host) : IApplicationContext
    {
        public bool IsInstalled => host.IsInstalled;
        /// <summary>
        /// Casts the host's modules to ModuleDescriptor so the extra descriptor can be appended to
        /// them.
        /// </summary>
        public IModuleCatalog ModuleCatalog { get; } = new ModuleCatalog(host.ModuleCatalog.Modules.Cast<ModuleDescriptor>()
            .Append(new ModuleDescriptor { SystemName = "Smartstore.Blog", IsInstalled = true }));
        public IFileSystem AppDataRoot => host.AppDataRoot;
        public IConfiguration Configuration => host.Configuration;
        public IDirectory GetTenantTempDirectory() => host.GetTenantTempDirectory();
    }
}
