/*
 * Drives the storefront and two module endpoints over HTTP to check catalog panels in stories, the
 * add-to-cart link and the frame proxy. Each test builds its own factory, usually with
 * WithLicense. It creates a published story through CreateStoryAsync from panels built by Panel,
 * then fetches the home page and reads product names back with ShownProducts. Product and category
 * ids are looked up by name from the factory's database before the story is built, because panel
 * content stores ids rather than names. PageServer serves one fixed page on loopback, which gives
 * the frame proxy a real target to fetch.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Catalog;
using QUALARA.EasyCreator.Services.Layout;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Data;

namespace QUALARA.EasyCreator.Tests;

/// <summary>Catalog blocks in stories, the add-to-cart link and the frame proxy.</summary>
public class CatalogBlockTests
{
    /// <summary>Creates a published widget story in the zone whose layout holds the given panels (through the module's services).</summary>
    internal static Task<int> CreateStoryAsync(StandInFactory factory, string zone, params LayoutNode[] panels)
        => factory.GetAsync(async sp =>
        {
            // Runs inside one service scope of the factory. The story is created first so that its
            // id exists, and the layout is then saved under that id.
            var stories = sp.GetRequiredService<IEasyStoryService>();
            var id = await stories.CreateAsync(new EasyStory { SystemName = "catalog-story", Title = "Catalog story", StoryType = StoryType.Widget, WidgetZones = zone, IsPublished = true });
            var doc = LayoutDocument.NewEmpty();
            // Only panels whose Id is null get a generated id, and i counts only those panels,
            // because ??= skips its right side when Id is set. For example, ids null, "x", null
            // become p1, x, p2.
            var i = 0;
            foreach (var panel in panels)
            {
                panel.Id ??= "p" + ++i;
                doc.Root.Children.Add(panel);
            }
            await stories.SaveLayoutAsync(id, doc, false, false, false);
            // The new story's id is returned so callers can assign it to products or categories.
            return id;
        });

    internal static LayoutNode Panel(string type, NodeContent content)
    {
        // The panel is created without a parent and given its content; CreateStoryAsync later adds
        // it to the root of the layout.
        var node = LayoutNode.NewPanel(null, type);
        node.Content = content;
        return node;
    }

    /// <summary>
    /// FirstAsync throws when no product has the name, so a renamed product fails the test here
    /// rather than at a later assertion.
    /// </summary>
    private static Task<int> ProductIdAsync(StandInFactory factory, string name)
        => factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().Products.Where(p => p.Name == name).Select(p => p.Id).FirstAsync());

    private static Task<int> CategoryIdAsync(StandInFactory factory, string name)
        => factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().Categories.Where(c => c.Name == name).Select(c => c.Id).FirstAsync());

    /// <summary>
    /// Captures the text of each product-name span in page order and HTML-decodes it, so "A
    /// &amp;amp; B" comes back as "A &amp; B". The order matters because the pick-mode tests
    /// compare whole sequences.
    /// </summary>
    internal static List<string> ShownProducts(string html)
        => Regex.Matches(html, "<span class=\"ec-product-name\">([^<]*)</span>").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();

    [Fact]
    public async Task A_story_with_product_list_brands_product_detail_and_newsletter_shows_the_catalog_on_the_storefront()
    {
        // The licence is applied because the unlicensed factory in the frame-proxy test gets 404
        // from the module's links.
        using var factory = new StandInFactory().WithLicense();
        var shirt = await ProductIdAsync(factory, "Classic T-Shirt");
        var watch = await ProductIdAsync(factory, "Smart Watch");
        var drone = await ProductIdAsync(factory, "Prototype Drone");
        var jacket = await ProductIdAsync(factory, "Denim Jacket");
        var membersBook = await ProductIdAsync(factory, "Members Edition Book");
        // The manual order is watch, drone, shirt. The drone, which the add-to-cart theory marks
        // as unpublished, is left out, so Smart Watch and then Classic T-Shirt are expected, still
        // in the manual order.
        await CreateStoryAsync(factory, "home_page_top",
            Panel("productlist", new NodeContent { PickingType = "manual", ManualProductIds = new() { watch, drone, shirt }, Columns = 3 }),
            Panel("hersteller", new NodeContent { Columns = 2, AsSlider = true, SliderInterval = 5 }),
            Panel("productdetail", new NodeContent { ProductId = jacket }),
            Panel("productdetail", new NodeContent { ProductId = membersBook }),
            Panel("newsletter", new NodeContent()));

        var html = await factory.CreateClient().GetStringAsync("/");

        Assert.Equal(new[] { "Smart Watch", "Classic T-Shirt" }, ShownProducts(html));
        Assert.Contains("grid-template-columns:repeat(3,", html);
        // The brands panel must render as a slider with its two columns and five-unit interval
        // passed through as data attributes.
        Assert.Contains("class=\"ec-catalog ec-catalog-brands ec-catalog-slider\" data-cols=\"2\" data-interval=\"5\"", html);
        foreach (var brand in new[] { "Acme", "Globex", "Initech" })
            Assert.Contains($"<span class=\"ec-brand-name\">{brand}</span>", html);
        Assert.Contains($"<div class=\"pd\" data-product-id=\"{jacket}\">", html);
        Assert.DoesNotContain($"data-product-id=\"{membersBook}\"", html); // ACL-restricted: not for a guest
        Assert.Contains("class=\"ec-newsletter-form\"", html);
        // No catalog placeholder may remain after rendering, and no raw resource key with the
        // module's prefix may appear in the page.
        Assert.DoesNotContain("ec-catalog-ph", html);
        Assert.DoesNotContain("Prototype Drone", html);
        Assert.DoesNotContain("Plugins.QUALARA.EasyCreator.", html);
    }

    /// <summary>
    /// Each row gives the picking type, a category name or null, the max items, and the exact
    /// product names expected in page order. Only the deep rows list Studio Monitor under
    /// Electronics, because that product sits in the Audio sub category the test adds. The random
    /// row expects a single product, so its order cannot vary.
    /// </summary>
    public static TheoryData<string, string, int, string[]> PickModes => new()
    {
        // picking, category, max items, expected products in order
        { "latest", null, 3, new[] { "Classic T-Shirt", "Striped T-Shirt", "Denim Jacket" } },
        { "latest", "Electronics", 12, new[] { "Wireless Headphones", "Smart Watch" } },
        { "top", "Electronics", 12, new[] { "Wireless Headphones" } },
        { "top", null, 12, new[] { "Classic T-Shirt", "Denim Jacket", "Wireless Headphones", "Studio Monitor" } },
        { "random", "Books", 5, new[] { "Cookbook" } },
        { "deeplatest", "Electronics", 12, new[] { "Wireless Headphones", "Smart Watch", "Studio Monitor" } },
        { "deeptop", "Electronics", 12, new[] { "Wireless Headphones", "Studio Monitor" } },
    };

    [Theory]
    [MemberData(nameof(PickModes))]
    public async Task Each_pick_mode_shows_the_visible_products_it_picks(string picking, string category, int maxItems, string[] expected)
    {
        using var factory = new StandInFactory().WithLicense();
        // A featured product only in a sub category of Electronics: the deep pickings find it, the others do not.
        await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            var electronics = await db.Categories.FirstAsync(c => c.Name == "Electronics");
            var audio = new Category { Name = "Audio", ParentId = electronics.Id, Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
            db.Categories.Add(audio);
            // Audio is saved before its tree path is set because its Id is only known after the
            // insert. BuildTreePath combines the parent's path with that id, and the next
            // SaveChangesAsync stores the path together with the monitor.
            await db.SaveChangesAsync();
            audio.TreePath = Category.BuildTreePath(electronics.TreePath, audio.Id);
            // Studio Monitor is published, created 30 days ago and featured in Audio only, so it
            // can be reached from Electronics only by the pickings that look into sub categories.
            var monitor = new Product { Name = "Studio Monitor", Price = 199m, Published = true, DisplayOrder = 20, CreatedOnUtc = DateTime.UtcNow.AddDays(-30), UpdatedOnUtc = DateTime.UtcNow };
            monitor.ProductCategories.Add(new ProductCategory { CategoryId = audio.Id, IsFeaturedProduct = true });
            db.Products.Add(monitor);
            return await db.SaveChangesAsync();
        });
        // Without a category the test uses a productlist panel with no CategoryId; with a
        // category, the category's id goes into a warengruppe panel.
        var categoryId = category == null ? (int?)null : await CategoryIdAsync(factory, category);
        var kind = category == null ? "productlist" : "warengruppe";
        await CreateStoryAsync(factory, "home_page_top", Panel(kind, new NodeContent { PickingType = picking, CategoryId = categoryId, MaxItems = maxItems }));

        var html = await factory.CreateClient().GetStringAsync("/");

        // Comparing the arrays checks both which products appear and the order they appear in.
        Assert.Equal(expected, ShownProducts(html));
    }

    [Fact]
    public void The_placeholder_parser_splits_raw_and_catalog_segments_and_reads_a_broken_config_as_empty()
    {
        // The config is Base64-encoded into data-ec-cfg, the way a placeholder div carries it. The
        // same placeholder is used twice to produce two adjacent catalog segments.
        var cfg = new CatalogPanelConfig { Kind = "productlist", Picking = "manual", ProductIds = new[] { 3, 1 }, Columns = 2 };
        var ph = $"<div class=\"ec-catalog-ph\" data-ec-cfg=\"{cfg.ToBase64()}\">[label]</div>";
        // The parser should produce six segments: raw, catalog, catalog, raw, catalog, raw. The
        // third placeholder's config is not Base64, and the parser reads it as an empty config
        // rather than failing, so its Kind is null.
        var html = "<p>before</p>" + ph + ph + "<p>between</p><div class=\"ec-catalog-ph\" data-ec-cfg=\"%%not-base64%%\">x</div><p>after</p>";

        var segments = EasyBodyParser.Parse(html);

        Assert.Equal(new[] { false, true, true, false, true, false }, segments.Select(s => s.IsCatalog));
        Assert.Equal("<p>before</p>", segments[0].Raw);
        Assert.Equal("<p>between</p>", segments[3].Raw);
        Assert.Equal("<p>after</p>", segments[5].Raw);
        Assert.Equal("productlist", segments[1].Config.Kind);
        Assert.Equal(new[] { 3, 1 }, segments[2].Config.ProductIds);
        Assert.Equal(2, segments[2].Config.Columns);
        Assert.Null(segments[4].Config.Kind);
        // A null body yields an empty list, not an exception.
        Assert.Empty(EasyBodyParser.Parse(null));
    }

    [Fact]
    public async Task The_add_to_cart_link_of_a_story_button_puts_the_product_in_the_cart_and_forwards_to_the_cart()
    {
        using var factory = new StandInFactory().WithLicense();
        var shirt = await ProductIdAsync(factory, "Classic T-Shirt");
        // CartForward makes the rendered link carry forward=true, so the shopper is sent to the
        // cart after the product is added.
        await CreateStoryAsync(factory, "home_page_top", Panel("addtocart", new NodeContent { ProductId = shirt, CartForward = true }));
        // Auto-redirect is off so the 302 and its Location can be checked. The same client is used
        // for every call, so both clicks on the link reach one cart.
        var client = factory.CreateClient(new() { AllowAutoRedirect = false });

        var home = await client.GetStringAsync("/");
        // The href is HTML-encoded in the page, so &amp; becomes & before the link is requested
        // and compared.
        var link = WebUtility.HtmlDecode(Regex.Match(home, "href=\"(/easycreator/addtocart[^\"]*)\"").Groups[1].Value);
        var first = await client.GetAsync(link);
        // Requesting the same link a second time adds the product again, which is why the cart
        // shows quantity 2.
        await client.GetAsync(link);
        var cart = await client.GetStringAsync(first.Headers.Location!.ToString());

        Assert.Equal($"/easycreator/addtocart?productId={shirt}&exclusive=false&forward=true", link);
        Assert.Equal(HttpStatusCode.Redirect, first.StatusCode);
        Assert.Equal("/cart", first.Headers.Location!.ToString());
        Assert.Contains("Classic T-Shirt", cart);
        Assert.Contains("<td class=\"cart-qty\">2</td>", cart);
    }

    [Fact]
    public async Task Add_to_cart_without_forward_goes_back_and_exclusive_leaves_only_that_product()
    {
        using var factory = new StandInFactory().WithLicense();
        var shirt = await ProductIdAsync(factory, "Classic T-Shirt");
        var watch = await ProductIdAsync(factory, "Smart Watch");
        var client = factory.CreateClient(new() { AllowAutoRedirect = false });

        // Without forward, the endpoint redirects to the Referer. Here the Referer is a category
        // path with a query, and it must come back unchanged.
        var back = new HttpRequestMessage(HttpMethod.Get, $"/easycreator/addtocart?productId={shirt}&exclusive=false&forward=false");
        back.Headers.Referrer = new Uri(client.BaseAddress!, "/category/1?x=1");
        var backResponse = await client.SendAsync(back);
        // With exclusive=true the shirt added above is gone from the cart and only the watch
        // remains.
        var exclusive = await client.GetAsync($"/easycreator/addtocart?productId={watch}&exclusive=true&forward=true");
        var cart = await client.GetStringAsync("/cart");

        Assert.Equal("/category/1?x=1", backResponse.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.Redirect, exclusive.StatusCode);
        Assert.Contains("Smart Watch", cart);
        Assert.DoesNotContain("Classic T-Shirt", cart);
    }

    [Theory]
    [InlineData("Prototype Drone")] // unpublished
    [InlineData("Members Edition Book")] // ACL-restricted, the guest may not see it
    [InlineData(null)] // unknown
    public async Task Add_to_cart_refuses_a_product_the_customer_cannot_buy(string name)
    {
        using var factory = new StandInFactory().WithLicense();
        // 99999 is used as an id that no product has.
        var id = name == null ? 99999 : await ProductIdAsync(factory, name);
        var client = factory.CreateClient(new() { AllowAutoRedirect = false });

        var response = await client.GetAsync($"/easycreator/addtocart?productId={id}&exclusive=false&forward=true");
        var cart = await client.GetStringAsync("/cart");

        // Each refusal is a 404 and leaves the guest's cart empty.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("cart-empty", cart);
    }

    [Fact]
    public async Task The_frame_proxy_answers_the_target_page_and_the_links_work_without_licence_only_as_not_found()
    {
        using var page = PageServer.Start("<html><head><title>T</title></head><body><p id=\"remote\">Remote page</p></body></html>");
        using var factory = new StandInFactory().WithLicense();
        // The story's iframe points at /page?a=1 on the loopback page server.
        await CreateStoryAsync(factory, "home_page_top", Panel("iframe", new NodeContent { Url = page.Url + "page?a=1" }));
        var client = factory.CreateClient();

        var home = await client.GetStringAsync("/");
        // The iframe src is the module's proxy route, with the target URL escaped as the value of
        // the url parameter.
        var src = WebUtility.HtmlDecode(Regex.Match(home, "<iframe src=\"([^\"]*)\"").Groups[1].Value);
        var response = await client.GetAsync(src);
        var html = await response.Content.ReadAsStringAsync();

        Assert.Equal("/easycreator/frameproxy?url=" + Uri.EscapeDataString(page.Url + "page?a=1"), src);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("<p id=\"remote\">Remote page</p>", html);
        // The proxy puts a base element with the target URL at the start of head, so relative URLs
        // in the remote page resolve against the target. It also sends a Content-Security-Policy
        // that begins with sandbox.
        Assert.Contains($"<head><base href=\"{page.Url}page?a=1\">", html);
        Assert.StartsWith("sandbox", response.Headers.GetValues("Content-Security-Policy").Single());
        // LastPath shows that the proxy requested the target's own path and query, not just its
        // host.
        Assert.Equal("/page?a=1", page.LastPath);

        // A factory without WithLicense answers both module links with 404.
        using var unlicensed = new StandInFactory();
        var guest = unlicensed.CreateClient(new() { AllowAutoRedirect = false });
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync("/easycreator/frameproxy?url=" + Uri.EscapeDataString(page.Url))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync("/easycreator/addtocart?productId=1&exclusive=false&forward=true")).StatusCode);
    }

    [Theory]
    [InlineData("")]
    [InlineData("?url=")]
    [InlineData("?url=%2Fadmin")]
    [InlineData("?url=file%3A%2F%2F%2Fetc%2Fpasswd")]
    [InlineData("?url=javascript%3Aalert(1)")]
    public async Task The_frame_proxy_refuses_a_missing_relative_or_non_http_url(string query)
    {
        using var factory = new StandInFactory().WithLicense();

        // None of the queries holds an absolute http URL: one has no url, one an empty url, one a
        // relative path and two a non-http scheme. Each must be answered with 400.
        var response = await factory.CreateClient().GetAsync("/easycreator/frameproxy" + query);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    /// <summary>A tiny page server on 127.0.0.1 (free port) that answers every GET with one HTML page.</summary>
    private sealed class PageServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Url { get; private set; }
        public string LastPath { get; private set; }

        public static PageServer Start(string html)
        {
            // Binding to port 0 lets the system choose a free loopback port. The TcpListener is
            // stopped again so that HttpListener can take the port.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();

            var server = new PageServer { Url = $"http://127.0.0.1:{port}/" };
            server._listener.Prefixes.Add(server.Url);
            server._listener.Start();
            // The serving loop runs in the background and answers every request with the same
            // page, whatever its path or method.
            _ = Task.Run(async () =>
            {
                while (server._listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Closing the listener in Dispose makes GetContextAsync throw, and the catch
                    // ends the loop.
                    try { ctx = await server._listener.GetContextAsync(); } catch { return; }
                    // Only the latest request's path and query is kept.
                    server.LastPath = ctx.Request.Url!.PathAndQuery;
                    var bytes = Encoding.UTF8.GetBytes(html);
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    // Closing the response completes it, so the proxy's read of the page can
                    // finish.
                    ctx.Response.Close();
                }
            });
            return server;
        }

        public void Dispose() => _listener.Close();
    }
}
