/*
 * Exercises the module's admin configure actions over HTTP with an admin client: saving settings,
 * the social-posting switch and its scheduled task, the licence actions, and creating, editing,
 * toggling and deleting social accounts. No factory here calls WithLicense. Forms go through
 * PostAsync to /admin/crseasycreator/{action}, and JSON answers are read through PostJsonAsync.
 * Results are checked in storage by loading settings, counting task rows and decrypting stored
 * account credentials through the factory's services.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Domain;
using QUALARA.Licensing.StandIn;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Scheduling;

namespace QUALARA.EasyCreator.Tests;

/// <summary>Configure page: settings, licence, social accounts (none of them behind the licence gate).</summary>
public class ConfigureTests
{
    /// <summary>
    /// Assembly-qualified type name that scheduled task rows are matched on when they are counted.
    /// </summary>
    private const string SocialTaskType = "QUALARA.EasyCreator.Tasks.SocialPostingTask, QUALARA.EasyCreator";

    /// <summary>
    /// Field values for the configure post. activatedOn is empty by default, so a first save starts
    /// without an activation stamp, and both licence overrides are left blank.
    /// </summary>
    private static Dictionary<string, string> SettingsForm(bool socialPosting, string activatedOn = "") => new()
    {
        ["PluginEnabled"] = "true",
        ["FeatureEasyCreator"] = "true",
        ["FeatureMediaManager"] = "false",
        ["FeatureBlog"] = "true",
        ["SanitizeHtmlContent"] = "true",
        ["EditorShowGrid"] = "true",
        ["EditorGridSize"] = "16",
        ["SocialPostingEnabled"] = socialPosting ? "true" : "false",
        ["SocialPostingActivatedOnUtc"] = activatedOn,
        ["SocialPostingOffsetDays"] = "2",
        ["SocialPostingDefaultTemplate"] = "{title} {url}",
        ["SocialPostingUtm"] = "utm_source={channel}",
        ["LicenseServerUrlOverride"] = "",
        ["LicensePublicKeyOverride"] = "",
    };

    /// <summary>
    /// Posts the fields form-urlencoded to the module's admin route for the named action.
    /// </summary>
    private static Task<HttpResponseMessage> PostAsync(HttpClient client, string action, Dictionary<string, string> form)
        => client.PostAsync("/admin/crseasycreator/" + action, new FormUrlEncodedContent(form));

    /// <summary>
    /// A null form is sent as an empty form. The body is parsed as JSON and its root returned, so
    /// an answer that is not JSON throws here.
    /// </summary>
    private static async Task<JsonElement> PostJsonAsync(HttpClient client, string action, Dictionary<string, string> form = null)
        => JsonDocument.Parse(await (await PostAsync(client, action, form ?? new())).Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task Save_settings_stores_the_posted_values_and_shows_them_again()
    {
        using var factory = new StandInFactory();
        var client = await factory.CreateAdminClientAsync();

        var response = await PostAsync(client, "configure", SettingsForm(socialPosting: false));
        var page = await (await client.GetAsync("/admin/crseasycreator?justSaved=1")).Content.ReadAsStringAsync();
        // The settings are loaded from storage to prove the post was persisted, not only echoed on
        // the page.
        var saved = await factory.GetAsync(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<EasyCreatorSettings>());

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("justSaved=1", response.Headers.Location!.ToString());
        Assert.False(saved.FeatureMediaManager);
        Assert.Equal(16, saved.EditorGridSize);
        Assert.Equal("utm_source={channel}", saved.SocialPostingUtm);
        Assert.Contains("value=\"16\"", page);
        Assert.Contains("The data was saved.", page);
    }

    [Fact]
    public async Task Social_posting_switch_stamps_the_activation_once_and_creates_the_task_once()
    {
        using var factory = new StandInFactory();
        var client = await factory.CreateAdminClientAsync();

        // The first save sends an empty SocialPostingActivatedOnUtc and stores a stamp.
        await PostAsync(client, "configure", SettingsForm(socialPosting: true));
        var first = await factory.GetAsync(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<EasyCreatorSettings>());
        // The form round-trips the stamp, so a second save keeps the first one.
        var page = await (await client.GetAsync("/admin/crseasycreator?justSaved=1")).Content.ReadAsStringAsync();
        // Reads the stamp the page writes back into its field and posts it unchanged, as the form
        // would.
        var stamp = System.Text.RegularExpressions.Regex.Match(page, "name=\"SocialPostingActivatedOnUtc\" value=\"([^\"]*)\"").Groups[1].Value;
        await PostAsync(client, "configure", SettingsForm(socialPosting: true, stamp));
        var second = await factory.GetAsync(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<EasyCreatorSettings>());
        // Two saves with posting enabled must leave exactly one task row of that type.
        var tasks = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().Set<TaskDescriptor>().CountAsync(t => t.Type == SocialTaskType));

        Assert.NotNull(first.SocialPostingActivatedOnUtc);
        // The two times are compared within one second because the second value has passed through
        // the page's text.
        Assert.Equal(first.SocialPostingActivatedOnUtc.Value, second.SocialPostingActivatedOnUtc!.Value, TimeSpan.FromSeconds(1));
        Assert.Equal(1, tasks);
    }

    [Fact]
    public async Task Licence_actions_answer_with_the_refusal_and_the_controllers_own_messages()
    {
        // The port is chosen first so that the server's address and the URL override point to the
        // same place.
        var port = FreePort();
        var server = await LicenseServerStandIn.StartAsync($"http://127.0.0.1:{port}");
        try
        {
            using var factory = new StandInFactory();
            // This setting key sends the module's licence calls to the server started above.
            factory.Settings["StandIn:Settings:EasyCreatorSettings.LicenseServerUrlOverride"] = $"http://127.0.0.1:{port}";
            var client = await factory.CreateAdminClientAsync();

            // A blank key gets the controller's own message, the real key gets the server's
            // refusal, fetchpublickey reports a 403, and removal succeeds, after which the page
            // shows NotActivated.
            var empty = await PostJsonAsync(client, "activatelicense", new() { ["licenseKey"] = "  " });
            var refused = await PostJsonAsync(client, "activatelicense", new() { ["licenseKey"] = "ABCD-1234" });
            var fetch = await PostJsonAsync(client, "fetchpublickey");
            var removed = await PostJsonAsync(client, "removelicense");
            var page = await (await client.GetAsync("/admin/crseasycreator")).Content.ReadAsStringAsync();

            Assert.False(empty.GetProperty("success").GetBoolean());
            Assert.Equal("Bitte einen Lizenz-Key eingeben.", empty.GetProperty("message").GetString());
            Assert.False(refused.GetProperty("success").GetBoolean());
            Assert.Contains("refused", refused.GetProperty("message").GetString());
            Assert.False(fetch.GetProperty("success").GetBoolean());
            Assert.Contains("403", fetch.GetProperty("message").GetString());
            Assert.True(removed.GetProperty("success").GetBoolean());
            Assert.Contains("NotActivated", page);
        }
        finally
        {
            // The server is disposed in finally so it stops even when an assertion fails.
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Social_accounts_are_created_edited_toggled_and_deleted_with_credentials_merged()
    {
        using var factory = new StandInFactory();
        var client = await factory.CreateAdminClientAsync();

        await PostAsync(client, "socialaccountcreate", new()
        {
            ["Provider"] = "uploadpost", ["Channel"] = "x", ["DisplayName"] = "X account", ["Enabled"] = "true",
            ["UserProfile"] = "shop", ["Platform"] = "x", ["ApiKey"] = "key-1",
        });
        // SingleAsync also checks that the create added exactly one account.
        var account = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorSocialAccounts().SingleAsync());
        var edit = await (await client.GetAsync($"/admin/crseasycreator/socialaccountedit/{account.Id}")).Content.ReadAsStringAsync();

        // A blank key keeps the stored one; a blank platform is removed; the user is replaced.
        await PostAsync(client, "socialaccountedit", new()
        {
            ["Id"] = account.Id.ToString(), ["Provider"] = "uploadpost", ["Channel"] = "x", ["DisplayName"] = "X account",
            ["Enabled"] = "true", ["UserProfile"] = "shop2", ["Platform"] = "", ["ApiKey"] = "",
        });
        // The row is read without tracking, and its CredentialsEncrypted is decrypted with
        // IEncryptor and parsed into the stored key/value map.
        var creds = await factory.GetAsync(async sp =>
        {
            var row = await sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorSocialAccounts().AsNoTracking().SingleAsync();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(sp.GetRequiredService<IEncryptor>().DecryptText(row.CredentialsEncrypted));
        });

        // Toggling flips Enabled from true to false. An unknown id fails on toggle, yet deleting
        // an unknown id still reports success.
        var toggled = await PostJsonAsync(client, "socialaccounttoggle", new() { ["id"] = account.Id.ToString() });
        var unknownToggle = await PostJsonAsync(client, "socialaccounttoggle", new() { ["id"] = "999" });
        var unknownDelete = await PostJsonAsync(client, "socialaccountdelete", new() { ["id"] = "999" });
        var deleted = await PostJsonAsync(client, "socialaccountdelete", new() { ["id"] = account.Id.ToString() });
        var left = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorSocialAccounts().CountAsync());

        // Neither the stored column nor the edit page may contain the plain API key.
        Assert.DoesNotContain("key-1", account.CredentialsEncrypted);
        Assert.Contains("value=\"shop\"", edit);
        Assert.DoesNotContain("key-1", edit);
        Assert.Equal(new Dictionary<string, string> { ["user"] = "shop2", ["apiKey"] = "key-1" }, creds);
        Assert.False(toggled.GetProperty("enabled").GetBoolean());
        Assert.False(unknownToggle.GetProperty("success").GetBoolean());
        Assert.True(unknownDelete.GetProperty("success").GetBoolean());
        Assert.True(deleted.GetProperty("success").GetBoolean());
        Assert.Equal(0, left);
    }

    [Fact]
    public async Task Webhook_credentials_keep_the_secret_unknown_accounts_go_back_and_invalid_posts_show_the_form()
    {
        using var factory = new StandInFactory();
        var client = await factory.CreateAdminClientAsync();

        await PostAsync(client, "socialaccountcreate", new()
        {
            ["Provider"] = "webhook", ["DisplayName"] = "Hook", ["Enabled"] = "true", ["WebhookUrl"] = "http://127.0.0.1:1/a", ["WebhookSecret"] = "s1",
        });
        var id = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorSocialAccounts().Select(a => a.Id).SingleAsync());
        // The URL changes to /b while the secret is blank, which keeps the stored s1.
        await PostAsync(client, "socialaccountedit", new()
        {
            ["Id"] = id.ToString(), ["Provider"] = "webhook", ["DisplayName"] = "Hook", ["Enabled"] = "true", ["WebhookUrl"] = "http://127.0.0.1:1/b", ["WebhookSecret"] = "",
        });
        var creds = await factory.GetAsync(async sp =>
        {
            var row = await sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorSocialAccounts().AsNoTracking().SingleAsync();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(sp.GetRequiredService<IEncryptor>().DecryptText(row.CredentialsEncrypted));
        });
        // An unknown account id on the edit page redirects back to the configure page.
        var unknown = await client.GetAsync("/admin/crseasycreator/socialaccountedit/999");
        // A blank DisplayName fails validation, so the form is shown again with 200 and no row is
        // added; the count stays at 1.
        var invalid = await PostAsync(client, "socialaccountcreate", new() { ["Provider"] = "webhook", ["DisplayName"] = "" });
        var count = await factory.GetAsync(sp => sp.GetRequiredService<SmartDbContext>().QualaraEasyCreatorSocialAccounts().CountAsync());

        Assert.Equal(new Dictionary<string, string> { ["url"] = "http://127.0.0.1:1/b", ["secret"] = "s1" }, creds);
        Assert.Equal(HttpStatusCode.Redirect, unknown.StatusCode);
        Assert.EndsWith("/crseasycreator", unknown.Headers.Location!.ToString(), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(HttpStatusCode.OK, invalid.StatusCode);
        Assert.Contains("id=\"ec-social-account-form\"", await invalid.Content.ReadAsStringAsync());
        Assert.Equal(1, count);
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. The listener is disposed on return,
        // which frees the port for the caller.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
