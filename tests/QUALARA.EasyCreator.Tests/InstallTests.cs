/*
 * Starts the application through StandInFactory and checks the install end to end. It checks the
 * module tables and default settings after a first start, the admin Configure page for a signed-in
 * admin, the sign-in redirect for a guest, and a restart on the first run's app data. Each test
 * builds its own factory, so no database state passes between tests, except in the last test,
 * which hands the first factory's AppData path to the second factory.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Configuration;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;

namespace QUALARA.EasyCreator.Tests;

/// <summary>Build and start: install on a fresh database, the Configure page, a second start.</summary>
public class InstallTests
{
    [Fact]
    public async Task Installs_on_a_fresh_database_with_the_module_tables_resources_and_settings()
    {
        using var factory = new StandInFactory();
        // The discard only forces Server to be built, so the host is running before the database
        // queries below.
        _ = factory.Server;

        var tables = await factory.GetAsync(async sp =>
        {
            var db = sp.GetRequiredService<SmartDbContext>();
            // In SQLite, sqlite_master lists every table. The name column is aliased as Value so
            // that SqlQueryRaw<string> can map that single column to a string.
            return await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
        });
        foreach (var table in new[] { "QualaraEasyCreator_Story", "QualaraEasyCreator_Template", "QualaraEasyCreator_Panel", "QualaraEasyCreator_SocialAccount", "QualaraEasyCreator_SocialPost" })
            Assert.Contains(table, tables);

        var settings = await factory.GetAsync(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<EasyCreatorSettings>());
        Assert.True(settings.PluginEnabled);
        Assert.Equal(10, settings.EditorGridSize);
    }

    [Fact]
    public async Task Configure_page_answers_with_its_form_and_resource_texts()
    {
        using var factory = new StandInFactory();
        var client = await factory.CreateAdminClientAsync();

        var response = await client.GetAsync("/admin/crseasycreator");
        var html = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("id=\"ec-settings-form\"", html);
        Assert.Contains("id=\"cr-license-key\"", html);
        // No raw resource key may reach the page. A key left in the HTML means its resource text
        // was not there to replace it.
        Assert.DoesNotContain("Plugins.QUALARA.EasyCreator.", html);
    }

    [Fact]
    public async Task A_guest_is_sent_to_the_sign_in_and_the_storefront_answers()
    {
        using var factory = new StandInFactory();
        // Redirects are not followed, so the redirect status and its Location header can be
        // checked directly.
        var client = factory.CreateClient(new() { AllowAutoRedirect = false });

        var admin = await client.GetAsync("/admin/crseasycreator");
        var home = await client.GetAsync("/");

        Assert.Equal(HttpStatusCode.Redirect, admin.StatusCode);
        Assert.Contains("/login", admin.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.OK, home.StatusCode);
    }

    [Fact]
    public async Task A_second_start_keeps_the_data_and_does_not_install_again()
    {
        using var first = new StandInFactory();
        await first.GetAsync(async sp =>
        {
            var factory = sp.GetRequiredService<ISettingFactory>();
            var s = await factory.LoadSettingsAsync<EasyCreatorSettings>();
            s.EditorGridSize = 24;
            await factory.SaveSettingsAsync(s);
            return 0;
        });

        using var second = new StandInFactory();
        // Pointing the second factory at the first one's AppData makes it start on the same stored
        // data. Reading back 24 rather than the default 10 shows the second start did not reset
        // the settings.
        second.Settings["StandIn:AppData"] = first.AppData;
        var size = await second.GetAsync(async sp => (await sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<EasyCreatorSettings>()).EditorGridSize);

        Assert.Equal(24, size);
    }
}
