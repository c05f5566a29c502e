// Stand-in for the host platform (Smartstore): MVC / session / antiforgery / sign-in / area setup of the host web app.
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Serialization;
using Smartstore.Core.Data;
using Smartstore.Core.Widgets;
using Smartstore.Web.Modelling;

namespace Smartstore.Web
{
    public static class StandInWeb
    {
        public const string AdminRole = "Administrators";
        public const string LoginPath = "/login";
        public const string LogoutPath = "/logout";

        /// <summary>The module assemblies handed to <see cref="Add"/> (their controllers and compiled views are application parts).</summary>
        public static IReadOnlyList<Assembly> ModuleAssemblies { get; private set; } = Array.Empty<Assembly>();

        public static void Add(IServiceCollection services, IReadOnlyList<Assembly> moduleAssemblies)
        {
            ModuleAssemblies = moduleAssemblies ?? Array.Empty<Assembly>();

            services.AddHttpContextAccessor();
#pragma warning disable ASPDEPR006 // IActionContextAccessor is obsolete in .NET 10 but still works; module code may ask for it.
            services.TryAddSingleton<IActionContextAccessor, ActionContextAccessor>();
#pragma warning restore ASPDEPR006

            services.AddDistributedMemoryCache();
            services.AddSession(o =>
            {
                o.Cookie.Name = ".Smartstore.Session";
                o.Cookie.HttpOnly = true;
                o.Cookie.IsEssential = true;
                o.IdleTimeout = TimeSpan.FromMinutes(30);
            });

            services.AddAntiforgery(o =>
            {
                o.HeaderName = "X-XSRF-Token";
                o.FormFieldName = "__RequestVerificationToken";
                o.Cookie.Name = ".Smartstore.Antiforgery";
            });

            services
                .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
                .AddCookie(o =>
                {
                    o.Cookie.Name = ".Smartstore.Auth";
                    o.LoginPath = LoginPath;
                    o.LogoutPath = LogoutPath;
                    o.AccessDeniedPath = LoginPath;
                    o.ReturnUrlParameter = "returnUrl";
                });
            services.AddAuthorization();

            // Lazy<T> for any resolvable T, and an IUrlHelper for the current request.
            services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));
            services.AddScoped<IUrlHelper>(sp =>
            {
#pragma warning disable ASPDEPR006
                var actionContext = sp.GetService<IActionContextAccessor>()?.ActionContext;
#pragma warning restore ASPDEPR006
                if (actionContext == null)
                {
                    var http = sp.GetRequiredService<IHttpContextAccessor>().HttpContext
                        ?? throw new InvalidOperationException("IUrlHelper needs an HTTP request.");
                    actionContext = new ActionContext(http, http.GetRouteData(), new ActionDescriptor());
                }
                return sp.GetRequiredService<IUrlHelperFactory>().GetUrlHelper(actionContext);
            });

            services.AddScoped<IWidgetProvider, WidgetProvider>();
            services.AddScoped<IViewInvoker, ViewInvoker>();
            // Post-configured so it runs after MVC's data-annotations provider (which would otherwise overwrite the label).
            services.AddTransient<IPostConfigureOptions<MvcOptions>, ConfigureMvcOptions>();

            // Area controllers of modules keep their views in /Views/{controller}/ (no /Areas folder).
            services.Configure<RazorViewEngineOptions>(o =>
            {
                var shared = o.AreaViewLocationFormats.IndexOf("/Views/Shared/{0}.cshtml");
                o.AreaViewLocationFormats.Insert(shared < 0 ? o.AreaViewLocationFormats.Count : shared, "/Views/{1}/{0}.cshtml");
            });

            var mvc = services
                .AddControllersWithViews()
                .AddNewtonsoftJson(o =>
                {
                    // Property names as declared (no camel-casing); [JsonProperty] names of the DTOs win.
                    o.SerializerSettings.ContractResolver = new DefaultContractResolver();
                    o.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
                });

            mvc.ConfigureApplicationPartManager(apm =>
            {
                foreach (var assembly in new[] { typeof(StandInWeb).Assembly }.Concat(ModuleAssemblies).Distinct())
                {
                    if (apm.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == assembly))
                        continue;
                    foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                        apm.ApplicationParts.Add(part);
                }
            });
        }

        public static void Use(WebApplication app)
        {
            app.UseStaticFiles();
            app.UseRouting();
            app.UseSession();
            app.UseAuthentication();
            app.UseAuthorization();

            // Everything under /admin needs the admin sign-in (the cookie handler redirects to /login?returnUrl=...).
            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/admin") && !context.User.IsInRole(AdminRole))
                {
                    await context.ChallengeAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                    return;
                }
                await next(context);
            });

            app.MapGet(LoginPath, (Delegate)SignInAsync);
            app.MapGet(LogoutPath, async (HttpContext http) =>
            {
                await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                return Results.LocalRedirect("/");
            });

            app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
            app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
        }

        /// <summary>Stand-in sign-in: signs the visitor in as the seeded admin customer.</summary>
        private static async Task<IResult> SignInAsync(HttpContext http)
        {
            // No name or password is read; the visitor becomes the first admin account that is not
            // deleted, ordered by id. Smartstore's own login checks the customer's credentials.
            var db = http.RequestServices.GetRequiredService<SmartDbContext>();
            var admin = await db.Customers
                .AsNoTracking()
                .Where(c => c.IsAdminAccount && !c.Deleted)
                .OrderBy(c => c.Id)
                .FirstOrDefaultAsync();
            if (admin == null)
                return Results.Problem("No admin customer has been seeded.", statusCode: 500);

            var id = admin.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, id),
                new Claim(ClaimTypes.Name, id),
                new Claim(ClaimTypes.Role, AdminRole)
            }, CookieAuthenticationDefaults.AuthenticationScheme);
            await http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));

            string returnUrl = http.Request.Query["returnUrl"];
            return Results.LocalRedirect(IsLocalUrl(returnUrl) ? returnUrl : "/admin");
        }

        /// <summary>
        /// A "~/" path counts as not local here, while ASP.NET Core's IUrlHelper.IsLocalUrl accepts
        /// it. Such a returnUrl sends the visitor to /admin instead.
        /// </summary>
        private static bool IsLocalUrl(string url)
            => !string.IsNullOrEmpty(url) && url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));

        private sealed class LazyService<T> : Lazy<T>
        {
            public LazyService(IServiceProvider services) : base(() => services.GetRequiredService<T>())
            {
            }
        }

        private sealed class ConfigureMvcOptions : IPostConfigureOptions<MvcOptions>
        {
            private readonly IHttpContextAccessor _httpContextAccessor;

            public ConfigureMvcOptions(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

            public void PostConfigure(string name, MvcOptions options)
                => options.ModelMetadataDetailsProviders.Add(new SmartDisplayMetadataProvider(_httpContextAccessor));
        }
    }
}
