// Stand-in for the host platform (Smartstore): DI registration and first-start seed of the core services (stores, languages, customers, security, SEO, links).
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Smartstore.Core.Common;
using Smartstore.Core.Content.Menus;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Security;
using Smartstore.Core.Seo;
using Smartstore.Core.Seo.Routing;
using Smartstore.Core.Stores;

namespace Smartstore.Core
{
    public static class StandInCoreServices
    {
        public static void Add(IServiceCollection services)
        {
            services.AddHttpContextAccessor();

            services.TryAddSingleton<IEncryptor, Encryptor>();

            services.TryAddScoped<IWorkContext, WorkContext>();
            services.TryAddScoped<IStoreContext, StoreContext>();
            services.TryAddScoped<IStoreMappingService, StoreMappingService>();
            services.TryAddScoped<ICommonServices, CommonServices>();

            services.TryAddScoped<ILanguageService, LanguageService>();
            services.TryAddScoped<ILocalizationService, LocalizationService>();
            services.TryAddScoped<ILocalizedEntityService, LocalizedEntityService>();
            services.TryAddScoped<Localizer>(sp =>
            {
                var localization = sp.GetRequiredService<ILocalizationService>();
                return (key, args) =>
                {
                    var value = localization.GetResource(key);
                    if (args != null && args.Length > 0)
                    {
                        try { value = string.Format(value, args); }
                        catch (FormatException) { }
                    }
                    return new LocalizedString(value, key, args);
                };
            });

            services.TryAddScoped<IPermissionService, PermissionService>();
            services.TryAddScoped<IAclService, AclService>();

            services.TryAddScoped<IUrlService, UrlService>();
            services.TryAddScoped<SlugRouteTransformer>();

            services.TryAddScoped<ILinkResolver, LinkResolver>();
            services.TryAddScoped<Smartstore.Events.IEventPublisher, Smartstore.Events.EventPublisher>();
        }

        /// <summary>
        /// Seeds what is missing: one store (Url = "StandIn:StoreUrl"), English (master) and German, the currency,
        /// the admin customer ("StandIn:AdminEmail") and the guest template (system account).
        /// </summary>
        public static async Task SeedAsync(SmartDbContext db, IConfiguration config)
        {
            if (!await db.Set<Store>().AnyAsync())
            {
                var url = config["StandIn:StoreUrl"] ?? "http://127.0.0.1:5080/";
                if (!url.EndsWith('/'))
                    url += "/";
                db.Set<Store>().Add(new Store
                {
                    Name = config["StandIn:StoreName"] ?? "Stand-in Store",
                    Url = url,
                    SslEnabled = url.StartsWith("https:", StringComparison.OrdinalIgnoreCase),
                    DisplayOrder = 1
                });
            }

            if (!await db.Set<Language>().AnyAsync())
            {
                db.Set<Language>().AddRange(
                    new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", FlagImageFileName = "us.png", Published = true, DisplayOrder = 1 },
                    new Language { Name = "Deutsch", LanguageCulture = "de-DE", UniqueSeoCode = "de", FlagImageFileName = "de.png", Published = true, DisplayOrder = 2 });
            }

            if (!await db.Set<Currency>().AnyAsync())
            {
                db.Set<Currency>().Add(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1m, DisplayLocale = "de-DE", Published = true, DisplayOrder = 1 });
            }

            var customers = db.Set<Customer>();
            if (!await customers.AnyAsync(x => x.IsAdminAccount))
            {
                customers.Add(new Customer
                {
                    Username = "admin",
                    Email = config["StandIn:AdminEmail"] ?? "admin@example.com",
                    IsAdminAccount = true,
                    Active = true,
                    CreatedOnUtc = DateTime.UtcNow
                });
            }

            if (!await customers.AnyAsync(x => x.IsSystemAccount && x.Username == WorkContext.GuestTemplateUsername))
            {
                customers.Add(new Customer
                {
                    Username = WorkContext.GuestTemplateUsername,
                    IsSystemAccount = true,
                    Active = true,
                    CreatedOnUtc = DateTime.UtcNow
                });
            }

            await db.SaveChangesAsync();

            // The host's own texts that module views use, in the master language.
            var master = await db.Set<Language>().OrderBy(x => x.DisplayOrder).FirstAsync();
            foreach (var (name, value) in HostResources)
            {
                if (!await db.Set<LocaleStringResource>().AnyAsync(x => x.LanguageId == master.Id && x.ResourceName == name))
                    db.Set<LocaleStringResource>().Add(new LocaleStringResource { LanguageId = master.Id, ResourceName = name, ResourceValue = value });
            }
            await db.SaveChangesAsync();
        }

        private static readonly (string Name, string Value)[] HostResources =
        {
            ("Admin.Common.Save", "Save"),
            ("Admin.Common.Cancel", "Cancel"),
            ("Admin.Common.AreYouSure", "Are you sure?"),
            ("Admin.Common.DataSuccessfullySaved", "The data was saved."),
            ("Admin.Common.TaskSuccessfullyProcessed", "The task was processed."),
            ("Common.Edit", "Edit"),
            ("Common.Delete", "Delete"),
            ("Common.Trash", "Trash"),
        };
    }
}
