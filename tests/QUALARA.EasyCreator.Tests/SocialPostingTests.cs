using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services.Social;
using Smartstore.Core.Configuration;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using SocialServers.StandIn;

namespace QUALARA.EasyCreator.Tests;

/// <summary>Social auto-posting: the task run, the composer, the webhook and upload-post providers, the post log.</summary>
public class SocialPostingTests
{
    /// <summary>
    /// Expected absolute base of every link and image URL for the default store; a story link is
    /// StoreUrl + "/" + slug, while the second store in the store test uses its own Url.
    /// </summary>
    private const string StoreUrl = "http://127.0.0.1:5080";

    [Fact]
    public async Task Run_now_posts_each_due_blog_story_once_to_the_webhook_and_upload_post_servers_and_logs_it()
    {
        await using var webhook = await WebhookServerStandIn.StartAsync(secret: "s3cret");
        await using var upload = await UploadPostServerStandIn.StartAsync();
        // WithLicense matters: the licence test shows that without it a run posts and logs
        // nothing.
        using var factory = new StandInFactory().WithLicense();
        var client = await factory.CreateAdminClientAsync();

        // The admin configure form enables posting with offset 0 and a UTM template whose
        // {channel} is filled with the lower-cased channel, so "Facebook" gives
        // "?utm_source=facebook" below.
        var saved = await client.PostAsync("/admin/crseasycreator/configure", Form(
            ("SocialPostingEnabled", "true"), ("SocialPostingOffsetDays", "0"), ("SocialPostingUtm", "?utm_source={channel}"),
            ("SocialPostingUploadPostBaseUrl", upload.BaseUrl), ("formValue", "save")));
        // A redirect is the only sign of a successful save that this admin post gives.
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        // Channel is given as "Facebook" but appears as "facebook" in the payload and UTM, so
        // channels are compared and sent lower-cased.
        await PostAccountAsync(client, ("Provider", "webhook"), ("Channel", "Facebook"), ("DisplayName", "Hook"), ("Enabled", "true"),
            ("WebhookUrl", webhook.Url + "/hooks/blog"), ("WebhookSecret", "s3cret"), ("MessageTemplate", "{title} | {teaser} | {url} | {hashtags}"));
        await PostAccountAsync(client, ("Provider", "uploadpost"), ("Channel", "linkedin"), ("DisplayName", "Profile"), ("Enabled", "true"),
            ("UserProfile", "shop"), ("Platform", "linkedin"), ("ApiKey", "key-123"));

        // Tags "Summer Sale, News" are expected as "#summersale #news" (lower-cased, spaces
        // dropped), and the relative img src becomes StoreUrl + "/media/7/hero.jpg".
        var story = await AddStoryAsync(factory, "summer-news", DateTime.UtcNow, s =>
        {
            s.Title = "Summer news";
            s.Excerpt = "Fresh arrivals";
            s.Tags = "Summer Sale, News";
            s.HtmlCache = "<p>Hello</p><img src=\"/media/7/hero.jpg\">";
        });
        // A widget story and an unpublished one are also due today; the single request per server
        // shows neither is posted.
        await AddStoryAsync(factory, "a-widget", DateTime.UtcNow, s => s.StoryType = StoryType.Widget);
        await AddStoryAsync(factory, "unpublished", DateTime.UtcNow, s => s.IsPublished = false);

        var tasks = JsonDocument.Parse(await client.GetStringAsync("/admin/scheduletask/list")).RootElement.EnumerateArray();
        // The task is found by its type name prefix in the schedule task list, so its id need not
        // be known in advance.
        var taskId = tasks.Single(t => t.GetProperty("type").GetString()!.StartsWith("QUALARA.EasyCreator.Tasks.SocialPostingTask")).GetProperty("id").GetInt32();
        // Two runs: the single request per server and Attempts == 1 in the logs prove a story is
        // posted once per account, not once per run.
        for (var run = 0; run < 2; run++)
        {
            var result = JsonDocument.Parse(await (await client.PostAsync($"/admin/scheduletask/runjob/{taskId}", null)).Content.ReadAsStringAsync()).RootElement;
            Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        }

        var url = $"{StoreUrl}/summer-news?utm_source=facebook";
        var hook = Assert.Single(webhook.Received);
        Assert.Equal("/hooks/blog", hook.Path);
        Assert.Equal("s3cret", hook.Headers["X-QUALARA-Signature"]);
        var json = JsonDocument.Parse(hook.Body).RootElement;
        Assert.Equal("facebook", json.GetProperty("channel").GetString());
        Assert.Equal(story.Id, json.GetProperty("storyId").GetInt32());
        Assert.Equal("Summer news", json.GetProperty("title").GetString());
        // Template "{title} | {teaser} | {url} | {hashtags}" traced: title, excerpt as teaser, UTM
        // link, then the hashtags.
        Assert.Equal($"Summer news | Fresh arrivals | {url} | #summersale #news", json.GetProperty("message").GetString());
        Assert.Equal(url, json.GetProperty("url").GetString());
        Assert.Equal(StoreUrl + "/media/7/hero.jpg", json.GetProperty("imageUrl").GetString());
        Assert.Equal(new[] { "Summer Sale", "News" }, json.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));

        // With an image the upload-post provider uses the photo endpoint. No template is set, so
        // the title form field holds the default layout: title, blank line, teaser, blank line,
        // link and hashtags.
        var photo = Assert.Single(upload.Received);
        Assert.Equal("/api/upload_photos", photo.Path);
        // The API key goes into the Authorization header with the "Apikey " prefix, not into the
        // form.
        Assert.Equal("Apikey key-123", photo.Headers["Authorization"]);
        Assert.Equal("shop", photo.Form["user"]);
        Assert.Equal("linkedin", photo.Form["platform[]"]);
        Assert.Equal($"Summer news\n\nFresh arrivals\n\n{StoreUrl}/summer-news?utm_source=linkedin #summersale #news", photo.Form["title"]);
        Assert.Equal(StoreUrl + "/media/7/hero.jpg", photo.Form["photos[]"]);

        var logs = await LogsAsync(factory);
        // One log row per account-story pair, two here, each Posted after a single attempt.
        Assert.Equal(2, logs.Count);
        Assert.All(logs, l => Assert.True(l.StoryId == story.Id && l.Status == SocialPostStatus.Posted && l.Attempts == 1 && l.PostedOnUtc != null));
        var accounts = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorSocialAccounts().ToListAsync());
        var uploadLog = logs.Single(l => l.ChannelAccountId == accounts.Single(a => a.Provider == "uploadpost").Id);
        Assert.Equal("up-1", uploadLog.ExternalId);
        Assert.Equal(upload.Url + "/posts/linkedin/up-1", uploadLog.ExternalUrl);
        var hookLog = logs.Single(l => l.ChannelAccountId == accounts.Single(a => a.Provider == "webhook").Id);
        Assert.Equal(("wh-1", webhook.Url + "/posts/wh-1"), (hookLog.ExternalId, hookLog.ExternalUrl));
    }

    [Fact]
    public async Task Without_a_licence_the_run_posts_nothing_and_logs_nothing()
    {
        // No WithLicense here, unlike the other tests.
        await using var webhook = await WebhookServerStandIn.StartAsync();
        using var factory = new StandInFactory();
        await SetSettingsAsync(factory, 0, 0);
        await AddAccountAsync(factory, "webhook", "facebook", new() { ["url"] = webhook.Url + "/hook" });
        await AddStoryAsync(factory, "due-today", DateTime.UtcNow);

        // RunAsync returns the number of posts made. It is 0 here, and the failure and upload
        // tests show failed or skipped entries are not counted either.
        Assert.Equal(0, await RunAsync(factory));
        Assert.Empty(webhook.Received);
        Assert.Empty(await LogsAsync(factory));
    }

    /// <summary>
    /// Rows, for blog dates -20 to +1 days plus c-3: offset 0 from 3 days ago admits -3, -1 and 0,
    /// plus c-3. Offset 2 shifts dates forward: -5 + 2 = -3 and -3 + 2 = -1 are in, while -1 + 2 =
    /// +1 is in the future. Offset -2 expects the same set as 0. With no activation date only b0 is
    /// expected.
    /// </summary>
    [Theory]
    [InlineData(0, 3, "b-3 b-1 b0 c-3")]
    [InlineData(-2, 3, "b-3 b-1 b0 c-3")]
    [InlineData(2, 3, "b-5 b-3 c-3")]
    [InlineData(0, null, "b0")]
    public async Task A_story_is_due_when_its_blog_or_creation_date_plus_offset_lies_between_activation_and_today(int offset, int? activatedDaysAgo, string expected)
    {
        await using var webhook = await WebhookServerStandIn.StartAsync();
        using var factory = new StandInFactory().WithLicense();
        // The activation time is computed before the stories are added, so b-3, created a moment
        // later at now minus 3 days, lies on or after it.
        await SetSettingsAsync(factory, offset, activatedDaysAgo);
        await AddAccountAsync(factory, "webhook", "facebook", new() { ["url"] = webhook.Url + "/hook" });
        var now = DateTime.UtcNow;
        var names = new Dictionary<int, string>();
        foreach (var days in new[] { -20, -10, -5, -3, -1, 0, 1 })
        {
            // The blog date wins over the creation date (today).
            var s = await AddStoryAsync(factory, "b" + days, now.AddDays(days));
            names[s.Id] = "b" + days;
        }
        // No blog date, so this story falls back to its creation date three days ago.
        var older = await AddStoryAsync(factory, "c-3", null, s => s.CreatedOnUtc = now.AddDays(-3));
        names[older.Id] = "c-3";

        await RunAsync(factory);

        var posted = (await LogsAsync(factory)).Where(l => l.Status == SocialPostStatus.Posted).Select(l => names[l.StoryId]);
        // Compared in sorted order because posting order is not asserted.
        Assert.Equal(expected.Split(' ').Order(), posted.Order());
        // One webhook request per posted story, so nothing was sent that failed to log as Posted.
        Assert.Equal(expected.Split(' ').Length, webhook.Received.Count);
    }

    [Fact]
    public async Task Accounts_see_the_stories_of_their_store_and_store_zero_sees_every_store()
    {
        await using var webhook = await WebhookServerStandIn.StartAsync();
        using var factory = new StandInFactory().WithLicense();
        await SetSettingsAsync(factory, 0, 1);
        var (first, second) = await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            var store = new Store { Name = "Second", Url = "http://127.0.0.1:5099/" };
            db.Stores.Add(store);
            await db.SaveChangesAsync();
            // The default store is taken as the one with the lowest id; the second store's id
            // comes from the entity after saving.
            return ((await db.Stores.OrderBy(s => s.Id).FirstAsync()).Id, store.Id);
        });
        // LimitedToStores together with the StoreMapping rows below, keyed by entity name
        // "EasyStory", limits these two stories to one store each; "everywhere" has no limit.
        var onlyFirst = await AddStoryAsync(factory, "only-first", DateTime.UtcNow, s => s.LimitedToStores = true);
        var onlySecond = await AddStoryAsync(factory, "only-second", DateTime.UtcNow, s => s.LimitedToStores = true);
        var everywhere = await AddStoryAsync(factory, "everywhere", DateTime.UtcNow);
        await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            db.Set<StoreMapping>().Add(new StoreMapping { EntityName = "EasyStory", EntityId = onlyFirst.Id, StoreId = first });
            db.Set<StoreMapping>().Add(new StoreMapping { EntityName = "EasyStory", EntityId = onlySecond.Id, StoreId = second });
            return await db.SaveChangesAsync();
        });
        var creds = new Dictionary<string, string> { ["url"] = webhook.Url + "/hook" };
        var a1 = await AddAccountAsync(factory, "webhook", "facebook", new() { ["url"] = webhook.Url + "/first" }, storeId: first);
        var a2 = await AddAccountAsync(factory, "webhook", "facebook", new() { ["url"] = webhook.Url + "/second" }, storeId: second);
        var all = await AddAccountAsync(factory, "webhook", "facebook", creds, storeId: 0);
        // A disabled account with store 0 would otherwise see all three stories; the total of 7 (2
        // + 2 + 3) excludes it.
        await AddAccountAsync(factory, "webhook", "facebook", creds, enabled: false);

        Assert.Equal(7, await RunAsync(factory));

        var pairs = (await LogsAsync(factory)).Select(l => (l.ChannelAccountId, l.StoryId)).Order().ToList();
        var expected = new[]
        {
            (a1.Id, onlyFirst.Id), (a1.Id, everywhere.Id), (a2.Id, onlySecond.Id), (a2.Id, everywhere.Id),
            (all.Id, onlyFirst.Id), (all.Id, onlySecond.Id), (all.Id, everywhere.Id)
        }.Order().ToList();
        Assert.Equal(expected, pairs);
        // Each store's account links to its own store.
        IEnumerable<string> Urls(string path) => webhook.Received.Where(r => r.Path == path).Select(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("url").GetString()).Order();
        Assert.Equal(new[] { StoreUrl + "/everywhere", StoreUrl + "/only-first" }, Urls("/first"));
        Assert.Equal(new[] { "http://127.0.0.1:5099/everywhere", "http://127.0.0.1:5099/only-second" }, Urls("/second"));
    }

    /// <summary>
    /// Rows: the account template wins; a null account template falls back to the settings default;
    /// an empty account template with no default falls back to the built-in layout. The UTM string,
    /// given without "?", is appended after one.
    /// </summary>
    [Theory]
    [InlineData("[{title}] {hashtags} {url}", "{title} - {teaser}", "[Summer news] #summersale #news " + StoreUrl + "/summer-news?utm_source=linkedin&utm_medium=social")]
    [InlineData(null, "{title} - {teaser}", "Summer news - Fresh arrivals")]
    [InlineData("", null, "Summer news\n\nFresh arrivals\n\n" + StoreUrl + "/summer-news?utm_source=linkedin&utm_medium=social #summersale #news")]
    public async Task The_message_comes_from_the_account_template_else_the_settings_default_else_the_code_default(string accountTemplate, string defaultTemplate, string expected)
    {
        using var factory = new StandInFactory().WithLicense();
        // Unlike the first test, the UTM setting has no leading "?", yet the expected link still
        // carries exactly one.
        await SetSettingsAsync(factory, 0, 0, s => { s.SocialPostingDefaultTemplate = defaultTemplate; s.SocialPostingUtm = "utm_source={channel}&utm_medium=social"; });
        // Semicolons also split tags, and "!!" yields no hashtag, so only "#summersale #news"
        // appears.
        var story = await AddStoryAsync(factory, "summer-news", DateTime.UtcNow, s => { s.Title = "Summer news"; s.Excerpt = "Fresh arrivals"; s.Tags = "Summer Sale; News; !!"; });

        var request = await ComposeAsync(factory, story, new SocialChannelAccount { Channel = "LinkedIn", MessageTemplate = accountTemplate });

        Assert.Equal(expected, request.Message);
        // The channel is lower-cased from "LinkedIn" in the request.
        Assert.Equal("linkedin", request.Channel);
    }

    [Fact]
    public async Task A_two_language_story_without_excerpt_is_teased_with_its_first_language_only()
    {
        using var factory = new StandInFactory().WithLicense();
        var story = await AddStoryAsync(factory, "coats", DateTime.UtcNow, s => s.HtmlCache = BlogTests.TwoLanguageHtml);

        var request = await ComposeAsync(factory, story, new SocialChannelAccount { Channel = "LinkedIn", MessageTemplate = "{teaser}" });

        // Without an excerpt the teaser comes from the HTML, and only the first language's text is
        // kept.
        Assert.Equal("Our coats Warm wool Shop now", request.Message);
    }

    [Fact]
    public async Task The_featured_media_comes_before_the_first_image_and_only_x_messages_are_cut_to_280()
    {
        using var factory = new StandInFactory().WithLicense();
        await SetSettingsAsync(factory, 0, 0);
        // A three-byte file saved as featured media; its public URL is expected as
        // StoreUrl/media/{id}/featured.png.
        var file = await factory.GetAsync(sp => sp.GetRequiredService<IMediaService>().SaveFileAsync("file/featured.png", new MemoryStream(new byte[] { 1, 2, 3 })));
        // Forty repeats of the 11-character "Long title " give 440 characters, well over 280.
        var title = string.Concat(Enumerable.Repeat("Long title ", 40));
        var featured = await AddStoryAsync(factory, "featured", DateTime.UtcNow, s =>
        {
            s.Title = title;
            s.FeaturedMediaFileId = file.Id;
            s.HtmlCache = "<img src=\"/media/1/other.jpg\">";
        });
        // This story has no HTML image, so the image must come from the url() inside its CSS.
        var cssOnly = await AddStoryAsync(factory, "css-only", DateTime.UtcNow, s => s.CssCache = ".hero { background: url('http://127.0.0.1:5099/bg.jpg') }");

        var x = await ComposeAsync(factory, featured, new SocialChannelAccount { Channel = "X", MessageTemplate = "{title}" });
        var facebook = await ComposeAsync(factory, featured, new SocialChannelAccount { Channel = "facebook", MessageTemplate = "{title}" });
        var css = await ComposeAsync(factory, cssOnly, new SocialChannelAccount { Channel = "x" });

        // For X the message is cut to 279 characters plus "…", 280 in all; Facebook keeps the full
        // title with only the trailing space trimmed.
        Assert.Equal(title[..279] + "…", x.Message);
        Assert.Equal(title.Trim(), facebook.Message);
        // The featured file is chosen over the img in HtmlCache.
        Assert.Equal($"{StoreUrl}/media/{file.Id}/featured.png", x.ImageUrl);
        Assert.Equal("http://127.0.0.1:5099/bg.jpg", css.ImageUrl);
    }

    [Fact]
    public async Task A_failed_post_is_retried_on_each_run_until_five_attempts()
    {
        await using var webhook = await WebhookServerStandIn.StartAsync(secret: "right");
        using var factory = new StandInFactory().WithLicense();
        await SetSettingsAsync(factory, 0, 0);
        // The account's secret "wrong" differs from the server's "right", so every attempt gets
        // HTTP 401.
        await AddAccountAsync(factory, "webhook", "facebook", new() { ["url"] = webhook.Url + "/hook", ["secret"] = "wrong" });
        await AddStoryAsync(factory, "due-today", DateTime.UtcNow);

        // Seven runs but only five requests and five attempts: after the fifth failure the entry
        // stays Failed and is not retried.
        for (var run = 0; run < 7; run++)
            Assert.Equal(0, await RunAsync(factory));

        var log = Assert.Single(await LogsAsync(factory));
        Assert.Equal(SocialPostStatus.Failed, log.Status);
        Assert.Equal(5, log.Attempts);
        Assert.StartsWith("HTTP 401", log.Error);
        Assert.Equal(5, webhook.Received.Count);
    }

    [Fact]
    public async Task Upload_post_sends_images_to_the_photo_endpoint_links_to_the_text_endpoint_skips_instagram_without_image_and_fails_without_key()
    {
        await using var upload = await UploadPostServerStandIn.StartAsync();
        using var factory = new StandInFactory().WithLicense();
        // The trailing slash on the base URL still yields "/api/..." paths without a doubled
        // slash.
        await SetSettingsAsync(factory, 0, 0, s => s.SocialPostingUploadPostBaseUrl = upload.BaseUrl + "/");
        var image = await AddStoryAsync(factory, "with-image", DateTime.UtcNow, s => s.HtmlCache = "<img src=\"/media/3/a.jpg\">");
        var text = await AddStoryAsync(factory, "text-only", DateTime.UtcNow);
        // Platform defaults to the channel when credentials name none; the next account's
        // "platform" credential "Facebook" overrides its channel "other" and is sent lower-cased.
        var insta = await AddAccountAsync(factory, "uploadpost", "instagram", new() { ["user"] = "shop", ["apiKey"] = "k" });
        var fb = await AddAccountAsync(factory, "uploadpost", "other", new() { ["user"] = "shop", ["apiKey"] = "k", ["platform"] = "Facebook" });
        // No apiKey, so every post from this account fails before any request is sent.
        var noKey = await AddAccountAsync(factory, "uploadpost", "facebook", new() { ["user"] = "shop" });

        // 3 = instagram with image, facebook with image, and facebook text-only.
        Assert.Equal(3, await RunAsync(factory));

        var logs = (await LogsAsync(factory)).ToDictionary(l => (l.ChannelAccountId, l.StoryId));
        Assert.Equal(SocialPostStatus.Posted, logs[(insta.Id, image.Id)].Status);
        // Instagram with no image is Skipped with 0 attempts rather than failed.
        Assert.Equal(SocialPostStatus.Skipped, logs[(insta.Id, text.Id)].Status);
        Assert.Equal(0, logs[(insta.Id, text.Id)].Attempts);
        Assert.Equal(SocialPostStatus.Posted, logs[(fb.Id, image.Id)].Status);
        Assert.Equal(SocialPostStatus.Posted, logs[(fb.Id, text.Id)].Status);
        foreach (var story in new[] { image, text })
        {
            Assert.Equal(SocialPostStatus.Failed, logs[(noKey.Id, story.Id)].Status);
            // The missing-credentials error text is asserted verbatim.
            Assert.Equal("API-Key oder Profilname (user) fehlt in den Zugangsdaten.", logs[(noKey.Id, story.Id)].Error);
        }

        var received = upload.Received;
        // Only three requests arrive: the skipped instagram post and the keyless account send
        // nothing.
        Assert.Equal(3, received.Count);
        Assert.Equal(new[] { "facebook", "instagram" }, received.Where(r => r.Path == "/api/upload_photos").Select(r => r.Form["platform[]"]).Order());
        var textPost = Assert.Single(received, r => r.Path == "/api/upload_text");
        // A story without an image goes to the text endpoint with its link as link_url and no
        // photos[] field.
        Assert.Equal(StoreUrl + "/text-only", textPost.Form["link_url"]);
        Assert.False(textPost.Form.ContainsKey("photos[]"));
    }

    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields)
        => new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    /// <summary>
    /// Creates an account through the admin endpoint; a redirect means the form was accepted.
    /// </summary>
    private static async Task PostAccountAsync(HttpClient client, params (string, string)[] fields)
    {
        var response = await client.PostAsync("/admin/crseasycreator/socialaccountcreate", Form(fields));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
    }

    /// <summary>
    /// Always enables posting. A null activatedDaysAgo leaves the activation date null, and change
    /// runs last so it can override anything set here. The 0 is only a result for GetAsync and is
    /// discarded.
    /// </summary>
    private static Task SetSettingsAsync(StandInFactory factory, int offset, int? activatedDaysAgo, Action<EasyCreatorSettings> change = null)
        => factory.GetAsync(async sp =>
        {
            var settingFactory = sp.GetRequiredService<ISettingFactory>();
            var settings = await settingFactory.LoadSettingsAsync<EasyCreatorSettings>();
            settings.SocialPostingEnabled = true;
            settings.SocialPostingOffsetDays = offset;
            settings.SocialPostingActivatedOnUtc = activatedDaysAgo is int days ? DateTime.UtcNow.AddDays(-days) : null;
            change?.Invoke(settings);
            await settingFactory.SaveSettingsAsync(settings);
            return 0;
        });

    /// <summary>A published blog story with an active slug; the creation date is today.</summary>
    private static Task<EasyStory> AddStoryAsync(StandInFactory factory, string slug, DateTime? blogDate, Action<EasyStory> change = null)
        => factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            var story = new EasyStory
            {
                SystemName = slug,
                Title = slug,
                StoryType = StoryType.Blog,
                IsPublished = true,
                BlogPublishedOnUtc = blogDate,
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            };
            // change runs before the save, so overrides such as CreatedOnUtc or StoryType are
            // stored.
            change?.Invoke(story);
            db.QualaraEasyCreatorStories().Add(story);
            await db.SaveChangesAsync();
            // The slug is saved after the first SaveChangesAsync so the story already has its Id,
            // and a second save stores the slug.
            await sp.GetRequiredService<IUrlService>().SaveSlugAsync(story, slug);
            await db.SaveChangesAsync();
            return story;
        });

    /// <summary>
    /// Credentials are serialized to JSON with keys such as url, secret, user, apiKey and platform,
    /// then encrypted with IEncryptor. storeId 0, the default, is the account that sees every
    /// store.
    /// </summary>
    private static Task<SocialChannelAccount> AddAccountAsync(StandInFactory factory, string provider, string channel, Dictionary<string, string> creds, int storeId = 0, bool enabled = true)
        => factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            var account = new SocialChannelAccount
            {
                Provider = provider,
                Channel = channel,
                DisplayName = provider + " " + channel,
                Enabled = enabled,
                StoreId = storeId,
                CredentialsEncrypted = sp.GetRequiredService<IEncryptor>().EncryptText(JsonSerializer.Serialize(creds)),
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            };
            db.QualaraEasyCreatorSocialAccounts().Add(account);
            await db.SaveChangesAsync();
            return account;
        });

    private static Task<int> RunAsync(StandInFactory factory)
        => factory.GetAsync(sp => sp.GetRequiredService<ISocialPostingService>().RunAsync());

    /// <summary>
    /// Builds the request for one story and account without sending it or writing a log.
    /// </summary>
    private static Task<SocialPostRequest> ComposeAsync(StandInFactory factory, EasyStory story, SocialChannelAccount account)
        => factory.GetAsync(sp => sp.GetRequiredService<ISocialPostComposer>().BuildAsync(story, account));

    /// <summary>
    /// AsNoTracking reads the log rows as stored, not as entities tracked by this context.
    /// </summary>
    private static Task<List<SocialPostLog>> LogsAsync(StandInFactory factory)
        => factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorSocialPosts().AsNoTracking().ToListAsync());
}
