/*
 * Registers this module's services, MVC filters, slug router, menu link provider and blog routes
 * with the Smartstore host. Licensing is wired as a chain of scoped factories:
 * QualaraLicenseOptions is built once per scope from the module settings, with a fallback to
 * Module.LicenseOptions, and the license client, activation client, heartbeat and
 * QualaraLicenseService all read that scoped instance. Renderers and channel providers are
 * registered as several implementations of one interface, so consumers resolve them as a set.
 * Route registration checks for other blog modules so the bundled blog URLs do not collide with
 * theirs.
 */
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Icons;
using QUALARA.EasyCreator.Services.Layout;
using QUALARA.EasyCreator.Services.Licensing;
using QUALARA.EasyCreator.Services.Panels;
using QUALARA.EasyCreator.Services.Social;
using QUALARA.EasyCreator.Services.Templates;
using QUALARA.Licensing;
using QUALARA.Licensing.Services;
using QUALARA.Licensing.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Smartstore;
using Smartstore.Core.Configuration;
using Smartstore.Core.Content.Menus;
using Smartstore.Core.Data;
using Smartstore.Core.Seo.Routing;
using Smartstore.Core.Stores;
using Smartstore.Data;
using Smartstore.Data.Providers;
using Smartstore.Engine;
using Smartstore.Engine.Builders;
using Smartstore.Engine.Modularity;
using Smartstore.Web.Controllers;
using Smartstore.Web.Filters;

namespace QUALARA.EasyCreator
{
    internal class Startup : StarterBase
    {
        /// <summary>
        /// The starter only runs once the application is installed, so none of these registrations
        /// exist during setup.
        /// </summary>
        public override bool Matches(IApplicationContext appContext)
            => appContext.IsInstalled;

        public override void ConfigureServices(IServiceCollection services, IApplicationContext appContext)
        {
            // Lets SmartDbContext pick up this module's entity types through the nested
            // SmartDbContextConfigurer.
            services.AddTransient<IDbContextConfigurationSource<SmartDbContext>, SmartDbContextConfigurer>();

            // QualaraLicenseOptions is scoped, so these three lookups return the same instance and
            // its factory below runs once per scope.
            services.AddScoped(sp => new QualaraLicenseClient(
                sp.GetRequiredService<QualaraLicenseOptions>().ModuleName,
                sp.GetRequiredService<QualaraLicenseOptions>().ModuleVersion,
                sp.GetRequiredService<QualaraLicenseOptions>().LicenseServerUrl));
            // The module name comes straight from the build-time options here, but it is the same
            // value the scoped options copy, so both agree.
            services.AddScoped<ILicenseStateStore>(sp => new SmartstoreLicenseStateStore(
                Module.LicenseOptions.ModuleName,
                sp.GetRequiredService<IDbContextFactory<SmartDbContext>>(),
                sp.GetRequiredService<Smartstore.Core.Security.IEncryptor>(),
                sp.GetRequiredService<IApplicationContext>()));
            // Resolve the License Server URL and public key per-request. The settings may override
            // either; a blank field falls back to the build-time value baked into Module.LicenseOptions.
            services.AddScoped(sp =>
            {
                // Loading is blocked on synchronously because DI factories cannot be async; a null
                // settings object falls through to the build-time values.
                var ecs = sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<Configuration.EasyCreatorSettings>().GetAwaiter().GetResult();
                // IsNullOrWhiteSpace means an override of "   " counts as blank, so the URL falls
                // back to Module.LicenseOptions.LicenseServerUrl.
                var url = !string.IsNullOrWhiteSpace(ecs?.LicenseServerUrlOverride)
                    ? ecs.LicenseServerUrlOverride
                    : Module.LicenseOptions.LicenseServerUrl;
                var publicKey = !string.IsNullOrWhiteSpace(ecs?.LicensePublicKeyOverride)
                    ? ecs.LicensePublicKeyOverride
                    : Module.LicenseOptions.PublicKey;
                // Only the server URL and public key can be overridden; name, version, trial days
                // and grace days always come from Module.LicenseOptions.
                return new QualaraLicenseOptions
                {
                    ModuleName = Module.LicenseOptions.ModuleName,
                    ModuleVersion = Module.LicenseOptions.ModuleVersion,
                    TrialDays = Module.LicenseOptions.TrialDays,
                    GraceDays = Module.LicenseOptions.GraceDays,
                    LicenseServerUrl = url,
                    PublicKey = publicKey,
                };
            });

            // Built from the per-scope options, so a settings override of URL or key reaches
            // activation without a restart.
            services.AddScoped(sp => new ActivationClient(sp.GetRequiredService<QualaraLicenseOptions>()));

            services.AddScoped(sp => new LicenseHeartbeat(sp.GetRequiredService<QualaraLicenseOptions>()));
            // Registered as a hosted service, so the host starts it at application startup rather
            // than per request.
            services.AddHostedService<LicenseHeartbeatStartup>();

            // Runtime license probe. siteUrl is resolved from the ambient scope's current store at request time.
            services.AddScoped<IQualaraLicenseService>(sp => new QualaraLicenseService(
                sp.GetRequiredService<QualaraLicenseOptions>(),
                sp.GetRequiredService<ILicenseStateStore>(),
                sp.GetRequiredService<ActivationClient>(),
                sp.GetRequiredService<QualaraLicenseClient>(),
                () => sp.GetRequiredService<IStoreContext>().CurrentStore?.Url ?? string.Empty,
                sp.GetRequiredService<LicenseHeartbeat>()));

            // Entitlements resolved from the settings + runtime license.
            services.AddScoped<IEasyCreatorFeatures, EasyCreatorFeatures>();
            // The store URL is resolved per call from the current store.
            services.AddScoped<IBlogFeatureGate>(sp =>
                new BlogFeatureGate(appContext, () => sp.GetRequiredService<IStoreContext>().CurrentStore?.Url ?? string.Empty));

            // Social-media auto-posting: composer + pluggable channel providers (UploadPost / Webhook)
            // + the posting service.
            services.AddHttpClient("qualara-easycreator-social", c =>
            {
                // Every request through this named client gives up after 60 seconds.
                c.Timeout = TimeSpan.FromSeconds(60);
            });
            services.AddScoped<ISocialPostComposer, SocialPostComposer>();
            // Two implementations under one interface, so resolving
            // IEnumerable<ISocialChannelProvider> yields UploadPost then Webhook, in registration
            // order.
            services.AddScoped<ISocialChannelProvider, UploadPostProvider>();
            services.AddScoped<ISocialChannelProvider, WebhookProvider>();
            services.AddScoped<ISocialPostingService, SocialPostingService>();

            // Creator stories.
            services.AddScoped<IEasyStoryService, EasyStoryService>();
            services.AddScoped<IEasyStoryRenderer, EasyStoryRenderer>();
            services
                .AddScoped<Smartstore.Core.Widgets.IWidgetSource, EasyStoryWidgetSource>();

            // Singleton so the counter state survives across requests.
            services.AddSingleton<IStoryImpressionCounter, StoryImpressionCounter>();

            // Singleton so the queue survives across requests.
            services.AddSingleton<IStoryRebakeQueue, StoryRebakeQueue>();

            // Bootstrap Icons registry. Singleton — no per-render state.
            services.AddSingleton<Services.Icons.IBootstrapIconInliner, Services.Icons.BootstrapIconInliner>();

            services.AddScoped<IEasyLayoutTemplateStore, EasyLayoutTemplateStore>();

            services.AddScoped<ITemplatePackageService, TemplatePackageService>();

            // Generic layout renderer. See ILayoutComposer.
            services.AddScoped<ILayoutComposer, LayoutComposer>();

            // Editor-panel renderer registry. One renderer per editor panel; the registry dispatches a
            // placeholder to the matching renderer.
            services.AddScoped<PanelRendererRegistry>();
            // Each line adds another IPanelRenderer, so resolving IEnumerable<IPanelRenderer>
            // gives the whole set in this order; adding a panel type means adding a line here.
            services.AddScoped<IPanelRenderer, HtmlPanelRenderer>();
            services.AddScoped<IPanelRenderer, BlogPanelRenderer>();
            // Editor panels — one renderer each.
            services.AddScoped<IPanelRenderer, TextPanelRenderer>();
            services.AddScoped<IPanelRenderer, TextBlockPanelRenderer>();
            services.AddScoped<IPanelRenderer, ImagePanelRenderer>();
            services.AddScoped<IPanelRenderer, VideoPanelRenderer>();
            services.AddScoped<IPanelRenderer, MapPanelRenderer>();
            services.AddScoped<IPanelRenderer, ButtonListPanelRenderer>();
            services.AddScoped<IPanelRenderer, AddToCartPanelRenderer>();
            services.AddScoped<IPanelRenderer, FileDownloadPanelRenderer>();
            services.AddScoped<IPanelRenderer, PdfPanelRenderer>();
            services.AddScoped<IPanelRenderer, TopicPanelRenderer>();
            services.AddScoped<IPanelRenderer, IframePanelRenderer>();
            services.AddScoped<IPanelRenderer, PictureSliderPanelRenderer>();

            // Easy Creator built-in themes.
            services.AddSingleton<IEasyTemplateProvider, EasyTemplateProvider>();

            // MVC result filters: BrowseButtonFilter on every SmartController, BlogMenuFilter on
            // non-AJAX GETs of public controllers.
            services.Configure<Microsoft.AspNetCore.Mvc.MvcOptions>(o =>
            {
                // Applied only when the executing controller is a SmartController.
                o.Filters.AddConditional<Filters.BrowseButtonFilter>(ctx =>
                    ctx.ControllerIs<Smartstore.Web.Controllers.SmartController>());

                // Limited to PublicController endpoints on non-AJAX GET requests, so admin pages
                // and AJAX calls skip it.
                o.Filters.AddEndpointFilter<Filters.BlogMenuFilter, PublicController>().WhenNonAjaxGet();
            });

            // Slug router for Easy Creator pages.
            SlugRouteTransformer.RegisterRouter(new EasyCreatorPageSlugRouter());

            // Managed-page menu links.
            services.AddScoped<ILinkProvider, EasyCreatorPageLinkProvider>();
        }

        public override void MapRoutes(EndpointRoutingBuilder builder)
        {
            // The lambda is static, so it captures nothing from this Startup instance and reaches
            // services only through routes.ServiceProvider.
            builder.MapRoutes(order: -500, static routes =>
            {
                // Detect an installed blog plugin (QUALARA.BlogDistributor / QUALARA.Blog / Smartstore.Blog) so
                // the bundled blog moves to /easyblog instead of colliding with it at /blog.
                var moduleCatalog = routes.ServiceProvider.GetService<IApplicationContext>()?.ModuleCatalog;
                // If the application context or module catalog cannot be resolved, every check is
                // null, this is false and the prefix stays "blog". For example, with
                // Smartstore.Blog present the routes become easyblog, easyblog/tag/{tag} and
                // easyblog/month/{month}.
                var blogModuleInstalled =
                    moduleCatalog?.GetModuleByName("QUALARA.BlogDistributor", true) is not null ||
                    moduleCatalog?.GetModuleByName("QUALARA.Blog", true) is not null ||
                    moduleCatalog?.GetModuleByName("Smartstore.Blog", true) is not null;
                var blogPrefix = blogModuleInstalled ? "easyblog" : "blog";

                // Route names stay fixed whatever the prefix, so links generated by name follow
                // the "blog" or "easyblog" choice automatically.
                routes.MapLocalizedControllerRoute("EcBlog", blogPrefix, new { controller = "EasyCreatorBlog", action = "List" });
                routes.MapLocalizedControllerRoute("EcBlogByTag", blogPrefix + "/tag/{tag}", new { controller = "EasyCreatorBlog", action = "BlogByTag" });
                routes.MapLocalizedControllerRoute("EcBlogByMonth", blogPrefix + "/month/{month}", new { controller = "EasyCreatorBlog", action = "BlogByMonth" });
            });
        }

        public Startup() : base()
        {
        }

        /// <summary>
        /// Nested, so GetType().Assembly below is this module's assembly and adds its entity model
        /// to the host's database context.
        /// </summary>
        private class SmartDbContextConfigurer : IDbContextConfigurationSource<SmartDbContext>
        {
            public void Configure(IServiceProvider services, DbContextOptionsBuilder builder)
            {
                builder.UseDbFactory(b => b.AddModelAssembly(GetType().Assembly));
            }
        }
    }
}
