using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.EasyCreator.Services.Licensing;
using QUALARA.Licensing;

namespace QUALARA.EasyCreator.Tests;

/// <summary>
/// The real composition: the example's host (stand-in engine, module Module and Startup) on a
/// SQLite file in its own temp folder. Only a test's own call hands in a licence service or a
/// blog gate.
/// </summary>
public class StandInFactory : WebApplicationFactory<Program>
{
    private readonly List<Action<IServiceCollection>> _services = new();

    /// <summary>
    /// A new Guid in "N" format (32 hex digits, no dashes) per factory, so tests running in
    /// parallel never share a data folder.
    /// </summary>
    public string AppData { get; } = Path.Combine(Path.GetTempPath(), "ec-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Passed to the host as settings in ConfigureWebHost; changes made after the host is built
    /// have no effect.
    /// </summary>
    public Dictionary<string, string> Settings { get; } = new()
    {
        ["StandIn:LicenseServerUrl"] = "",
        ["StandIn:UploadPostServerUrl"] = "",
        ["StandIn:WebhookServerUrl"] = "",
        ["StandIn:Settings:EasyCreatorSettings.LicenseServerUrlOverride"] = "",
    };

    /// <summary>Hands in a licence service that reports operational (the test's own licence).</summary>
    public StandInFactory WithLicense(bool operational = true)
        => WithServices(s => s.AddScoped<IQualaraLicenseService>(_ => new TestLicenseService(operational)));

    /// <summary>Hands in a blog gate with the given answer.</summary>
    public StandInFactory WithBlogGate(bool unlocked)
        => WithServices(s => s.AddScoped<IBlogFeatureGate>(_ => new TestBlogGate(unlocked)));

    public StandInFactory WithServices(Action<IServiceCollection> configure)
    {
        // Actions run in the order they were added, so a later registration of the same service is
        // the one a single resolve returns.
        _services.Add(configure);
        return this;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Directory.CreateDirectory(AppData);
        builder.UseSetting("StandIn:AppData", AppData);
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
        builder.ConfigureTestServices(services => _services.ForEach(c => c(services)));
    }

    /// <summary>A client signed in as the stand-in's admin.</summary>
    public async Task<HttpClient> CreateAdminClientAsync()
    {
        // With redirects off, a 302 from /login reaches the assert. The client keeps the cookies
        // of later responses.
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var login = await client.GetAsync("/login");
        Assert.True((int)login.StatusCode is 200 or 302, "login: " + login.StatusCode);
        return client;
    }

    public T Get<T>(Func<IServiceProvider, T> read)
    {
        // The scope lets scoped services such as the test licence resolve; it is disposed on
        // return, so don't keep a scoped service beyond the delegate.
        using var scope = Services.CreateScope();
        return read(scope.ServiceProvider);
    }

    public async Task<T> GetAsync<T>(Func<IServiceProvider, Task<T>> read)
    {
        await using var scope = Services.CreateAsyncScope();
        return await read(scope.ServiceProvider);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The host is already stopped by base.Dispose; a failed delete is ignored so disposal
        // never throws.
        try { Directory.Delete(AppData, true); } catch { }
    }

    private sealed class TestLicenseService(bool operational) : IQualaraLicenseService
    {
        public bool IsOperational() => operational;
        public Task<LicenseStatusInfo> GetStatusAsync() => Task.FromResult(new LicenseStatusInfo { State = "Test", IsOperational = operational });
        public Task TriggerHeartbeatAsync() => Task.CompletedTask;
        /// <summary>
        /// Activation always fails, whatever the key.
        /// </summary>
        public Task<LicenseActivationResult> ActivateAsync(string licenseKey) => Task.FromResult(LicenseActivationResult.Fail("test"));
        public Task RemoveLicenseAsync() => Task.CompletedTask;
        public void InvalidateCache() { }
    }

    private sealed class TestBlogGate(bool unlocked) : IBlogFeatureGate
    {
        public bool IsUnlocked() => unlocked;
    }
}
