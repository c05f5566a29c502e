// Stand-in for the host platform (Smartstore): the work context (current customer, working language and currency).
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Common;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;

namespace Smartstore.Core
{
    public interface IWorkContext
    {
        /// <summary>
        /// The seeded admin customer when the user is in role "Administrators", else the visitor's guest customer
        /// (created on first use, remembered by the "standin_guest" cookie). Outside of a request: the guest template.
        /// </summary>
        Customer CurrentCustomer { get; set; }

        /// <summary>From the "lang" query (then remembered in a cookie), a language-code URL prefix, the cookie, else the master language.</summary>
        Language WorkingLanguage { get; set; }

        /// <summary>The first published currency by DisplayOrder.</summary>
        Currency WorkingCurrency { get; set; }
    }

    public class WorkContext : IWorkContext
    {
        public const string GuestCookieName = "standin_guest";
        public const string LanguageCookieName = "standin_lang";
        public const string LanguageQueryName = "lang";
        public const string AdminRole = "Administrators";
        public const string GuestTemplateUsername = "guest-template";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly SmartDbContext _db;
        private readonly ILanguageService _languageService;
        private readonly IServiceScopeFactory _scopeFactory;

        private Customer _customer;
        private Language _language;
        private Currency _currency;

        public WorkContext(IHttpContextAccessor httpContextAccessor, SmartDbContext db, ILanguageService languageService, IServiceScopeFactory scopeFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _db = db;
            _languageService = languageService;
            _scopeFactory = scopeFactory;
        }

        public Customer CurrentCustomer
        {
            get => _customer ??= LoadCustomer();
            set => _customer = value;
        }

        public Language WorkingLanguage
        {
            get => _language ??= LoadLanguage();
            set
            {
                _language = value;
                if (value != null)
                    SetCookie(LanguageCookieName, value.UniqueSeoCode);
            }
        }

        public Currency WorkingCurrency
        {
            // This stub picks the working currency without looking at the customer, the store or
            // the request: it takes the first currency ordered by Published (true first), then
            // DisplayOrder, then Id, so it returns an unpublished currency when none is published,
            // and null when there are no currencies. Smartstore's work context instead resolves
            // the working currency per customer and store.
            get => _currency ??= _db.Set<Currency>().OrderByDescending(x => x.Published).ThenBy(x => x.DisplayOrder).ThenBy(x => x.Id).FirstOrDefault();
            set => _currency = value;
        }

        private Customer LoadCustomer()
        {
            var http = _httpContextAccessor.HttpContext;
            var customers = _db.Set<Customer>();

            if (http == null)
                return customers.FirstOrDefault(x => x.IsSystemAccount && x.Username == GuestTemplateUsername);

            if (http.User?.IsInRole(AdminRole) == true)
            {
                Customer admin = null;
                if (int.TryParse(http.User.Identity?.Name, out var id))
                    admin = customers.FirstOrDefault(x => x.Id == id && x.IsAdminAccount && !x.Deleted);
                admin ??= customers.OrderBy(x => x.Id).FirstOrDefault(x => x.IsAdminAccount && !x.Deleted);
                if (admin != null)
                    return admin;
            }

            if (Guid.TryParse(http.Request.Cookies[GuestCookieName], out var guid))
            {
                var guest = customers.FirstOrDefault(x => x.CustomerGuid == guid && !x.IsAdminAccount && !x.IsSystemAccount && !x.Deleted);
                if (guest != null)
                    return guest;
            }

            // A new guest is saved in its own scope, so that pending changes of the request's context are not saved with it.
            var newGuest = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = DateTime.UtcNow };
            using (var scope = _scopeFactory.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<SmartDbContext>();
                db.Set<Customer>().Add(newGuest);
                db.SaveChanges();
            }

            SetCookie(GuestCookieName, newGuest.CustomerGuid.ToString(), TimeSpan.FromDays(365));
            return customers.FirstOrDefault(x => x.Id == newGuest.Id) ?? newGuest;
        }

        private Language LoadLanguage()
        {
            var http = _httpContextAccessor.HttpContext;
            if (http != null)
            {
                string query = http.Request.Query[LanguageQueryName];
                var fromQuery = FindLanguage(query);
                if (fromQuery != null)
                {
                    SetCookie(LanguageCookieName, fromQuery.UniqueSeoCode);
                    return fromQuery;
                }

                var path = http.Request.Path.Value ?? string.Empty;
                var firstSegment = path.TrimStart('/').Split('/')[0];
                var fromPath = firstSegment.Length == 2 ? FindLanguage(firstSegment) : null;
                if (fromPath != null)
                    return fromPath;

                var fromCookie = FindLanguage(http.Request.Cookies[LanguageCookieName]);
                if (fromCookie != null)
                    return fromCookie;
            }

            return _languageService.GetLanguageById(_languageService.GetMasterLanguageId())
                ?? _languageService.GetAllLanguages(true).FirstOrDefault();
        }

        private Language FindLanguage(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;
            code = code.Trim();
            return _languageService.GetAllLanguages().FirstOrDefault(x =>
                string.Equals(x.UniqueSeoCode, code, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.LanguageCulture, code, StringComparison.OrdinalIgnoreCase));
        }

        private void SetCookie(string name, string value, TimeSpan? maxAge = null)
        {
            var http = _httpContextAccessor.HttpContext;
            if (http == null || http.Response.HasStarted || http.Request.Cookies[name] == value)
                return;

            http.Response.Cookies.Append(name, value, new CookieOptions
            {
                HttpOnly = true,
                IsEssential = true,
                SameSite = SameSiteMode.Lax,
                MaxAge = maxAge ?? TimeSpan.FromDays(365)
            });
        }
    }
}
