// Stand-in for the host platform (Smartstore): the storefront's newsletter subscription, as a plain form posts it
// (an address stored once per store, back to the page the visitor came from with a notification).
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Core.Messaging;

namespace Smartstore.Web.Controllers
{
    public class NewsletterController : PublicController
    {
        private readonly SmartDbContext _db;

        public NewsletterController(SmartDbContext db) => _db = db;

        [HttpPost("/newsletter/subscribe")]
        public async Task<IActionResult> Subscribe(string email)
        {
            email = email?.Trim();
            if (string.IsNullOrEmpty(email) || !new EmailAddressAttribute().IsValid(email))
            {
                NotifyError("Please enter a valid e-mail address.");
                return BackToPage();
            }

            var storeId = Services.StoreContext.CurrentStore.Id;
            var subscriptions = _db.Set<NewsletterSubscription>();
            var exists = await subscriptions.AnyAsync(x => x.StoreId == storeId && x.Email.ToLower() == email.ToLower());
            if (!exists)
            {
                // In this stub, the address is stored at once and no activation e-mail is sent,
                // unlike Smartstore, where a new subscription stays inactive until its activation
                // link is followed.
                subscriptions.Add(new NewsletterSubscription { Email = email, StoreId = storeId, CreatedOnUtc = DateTime.UtcNow });
                await _db.SaveChangesAsync();
            }

            NotifySuccess($"{email} was subscribed to the newsletter.");
            return BackToPage();
        }

        private IActionResult BackToPage()
        {
            var referrer = Request.GetTypedHeaders().Referer;
            if (referrer != null && referrer.IsAbsoluteUri
                && string.Equals(referrer.Authority, Request.Host.Value, StringComparison.OrdinalIgnoreCase))
            {
                return LocalRedirect(referrer.PathAndQuery);
            }

            return LocalRedirect((Request.PathBase.Value ?? string.Empty) + "/");
        }
    }
}
