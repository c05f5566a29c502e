/*
 * Checks the story tab on the admin product and category edit pages: the tab's URL and options,
 * the generic attributes written when the edit page is saved, and where the assigned story appears
 * on the storefront page. Stories are built through CatalogBlockTests.CreateStoryAsync without a
 * zone. SaveEditPageAsync posts the edit form with the tab's fields under Prefix, and
 * AttributesAsync reads back what was stored. The last test shows that without a licence the tab
 * is missing and its action is refused.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Layout;
using Smartstore.Core.Data;

namespace QUALARA.EasyCreator.Tests;

/// <summary>The story tab of the product and category edit pages and the story it puts on the storefront page.</summary>
public class EntityStoryTabTests
{
    /// <summary>
    /// Field prefix under which the story tab's inputs are posted with the edit form.
    /// </summary>
    private const string Prefix = "CustomProperties[easycreatorstory].";

    /// <summary>
    /// The zone is null, so the story reaches a page through the zone saved with the entity. Its
    /// html panel gives the text the storefront check looks for.
    /// </summary>
    private static Task<int> CreateAssignableStoryAsync(StandInFactory factory)
        => CatalogBlockTests.CreateStoryAsync(factory, null,
            CatalogBlockTests.Panel("html", new NodeContent { Html = "<p>Assigned story text</p>" }));

    /// <summary>
    /// Only rows for store 0 whose key starts with the module prefix are returned, so an empty
    /// dictionary means no story link is stored.
    /// </summary>
    private static Task<Dictionary<string, string>> AttributesAsync(StandInFactory factory, string keyGroup, int id)
        => factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().GenericAttributes
            .Where(a => a.KeyGroup == keyGroup && a.EntityId == id && a.StoreId == 0 && a.Key.StartsWith("QUALARA.EasyCreator."))
            .ToDictionaryAsync(a => a.Key, a => a.Value));

    /// <summary>
    /// The edit page is fetched first to copy its anti-forgery token and current Name into the
    /// post. Id 0, the story id and the zone are then sent under the tab's prefix.
    /// </summary>
    private static async Task<HttpResponseMessage> SaveEditPageAsync(HttpClient client, string editUrl, int storyId, string zone)
    {
        var page = await client.GetStringAsync(editUrl);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync(editUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = token,
            ["Name"] = Regex.Match(page, "id=\"Name\" name=\"Name\" value=\"([^\"]*)\"").Groups[1].Value,
            ["Published"] = "true",
            [Prefix + "Id"] = "0",
            [Prefix + "StoryId"] = storyId.ToString(),
            [Prefix + "WidgetZone"] = zone
        }));
    }

    [Theory]
    [InlineData("Product", "product", "productstorytab?productId", "productdetails_bottom")]
    [InlineData("Category", "category", "categorystorytab?categoryId", "categorypage_bottom")]
    public async Task The_edit_page_shows_the_story_tab_and_saving_puts_the_story_on_the_storefront_page(string keyGroup, string path, string tabAction, string zone)
    {
        using var factory = new StandInFactory().WithLicense();
        var storyId = await CreateAssignableStoryAsync(factory);
        var client = await factory.CreateAdminClientAsync();
        // Entity 1 is used for both the product and the category cases.
        const int id = 1;

        var edit = await client.GetStringAsync($"/admin/{path}/edit/{id}");
        // The tab loads from the data-url on the edit page, which is HTML-decoded before it is
        // requested.
        var tabUrl = WebUtility.HtmlDecode(Regex.Match(edit, "data-url=\"([^\"]+)\"").Groups[1].Value);
        var saved = await SaveEditPageAsync(client, $"/admin/{path}/edit/{id}", storyId, zone);
        var tab = await client.GetStringAsync(tabUrl);
        var storefront = await factory.CreateClient().GetStringAsync($"/{path}/{id}");

        Assert.Equal($"/admin/crseasycreator/story/{tabAction}={id}", tabUrl, ignoreCase: true);
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        Assert.Equal(new Dictionary<string, string> { ["QUALARA.EasyCreator.StoryId"] = storyId.ToString(), ["QUALARA.EasyCreator.WidgetZone"] = zone },
            await AttributesAsync(factory, keyGroup, id));
        Assert.Contains($"<option value=\"{storyId}\" selected>Catalog story (#{storyId})</option>", tab);
        Assert.Contains($"<option selected=\"selected\" value=\"{zone}\">{zone}</option>", tab);
        Assert.Contains($"name=\"{Prefix}WidgetZone\"", tab);
        // The story stands in the chosen zone: after the page's content, not after the breadcrumb.
        var storyAt = storefront.IndexOf("Assigned story text", StringComparison.Ordinal);
        // The page's first </ul> and first <h1 must both come before the story text.
        Assert.True(storyAt > storefront.IndexOf("</ul>", StringComparison.Ordinal) && storyAt > storefront.IndexOf("<h1", StringComparison.Ordinal), storefront);
    }

    [Fact]
    public async Task The_tab_offers_the_default_zone_and_the_none_entry_and_saving_none_removes_the_link()
    {
        using var factory = new StandInFactory().WithLicense();
        var storyId = await CreateAssignableStoryAsync(factory);
        var client = await factory.CreateAdminClientAsync();
        // Product 2 gets the story first, so the save with story 0 below has a link to remove.
        await SaveEditPageAsync(client, "/admin/product/edit/2", storyId, "productdetails_top");

        // Product 3 has no saved link yet, so its tab preselects the none entry and the
        // breadcrumb_after zone.
        var fresh = await client.GetStringAsync("/admin/crseasycreator/story/productstorytab?productId=3");
        var list = await client.GetStringAsync("/admin/crseasycreator/story/gridstoryselectlist?selectedId=0");
        await SaveEditPageAsync(client, "/admin/product/edit/2", 0, "productdetails_top");
        var afterNone = await AttributesAsync(factory, "Product", 2);
        // The story is deleted before product 3 is saved with its id, and the tab then falls back
        // to the none entry.
        await factory.GetAsync(async sp => { await sp.GetRequiredService<IEasyStoryService>().DeleteAsync(storyId); return 0; });
        await SaveEditPageAsync(client, "/admin/product/edit/3", storyId, "productdetails_top");
        var deletedStory = await client.GetStringAsync("/admin/crseasycreator/story/productstorytab?productId=3");

        Assert.Contains("<option value=\"0\" selected>(no story)</option>", fresh);
        Assert.Contains("<option selected=\"selected\" value=\"breadcrumb_after\">breadcrumb_after</option>", fresh);
        Assert.Contains("\"value\":\"0\",\"text\":\"(no story)\",\"selected\":true", list);
        Assert.Empty(afterNone);
        Assert.Contains("<option value=\"0\" selected>(no story)</option>", deletedStory);
    }

    [Fact]
    public async Task Without_licence_the_edit_page_has_no_story_tab_and_the_story_action_is_refused()
    {
        using var factory = new StandInFactory();
        var client = await factory.CreateAdminClientAsync();

        // Without the licence the edit page still opens and the story action answers 403. The save
        // redirects as usual but stores no story attributes.
        var edit = await client.GetAsync("/admin/product/edit/1");
        var story = await client.GetAsync("/admin/crseasycreator/story/story?keyGroup=Product&entityId=1");
        var saved = await SaveEditPageAsync(client, "/admin/product/edit/1", 1, "productdetails_top");

        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        Assert.DoesNotContain("storytab", await edit.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, story.StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        Assert.Empty(await AttributesAsync(factory, "Product", 1));
    }
}
