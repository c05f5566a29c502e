// Stand-in for the host platform (Smartstore): the controller bases SmartController, AdminController and PublicController.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core;
using Smartstore.Core.Localization;

namespace Smartstore.Web.Controllers
{
    public abstract class SmartController : Controller
    {
        private ICommonServices _services;
        private Localizer _localizer;

        public ICommonServices Services
            => _services ??= HttpContext.RequestServices.GetRequiredService<ICommonServices>();

        protected LocalizedString T(string key, params object[] args)
        {
            _localizer ??= HttpContext.RequestServices.GetRequiredService<Localizer>();
            return _localizer(key, args);
        }

        /// <summary>Durable messages survive a redirect (TempData); others show on the page of this request.</summary>
        protected void NotifySuccess(string message, bool durable = true)
            => Notifications.Add(HttpContext, TempData, Notifications.Success, message, durable);

        protected void NotifyError(string message, bool durable = true)
            => Notifications.Add(HttpContext, TempData, Notifications.Error, message, durable);

        protected void NotifyInfo(string message, bool durable = true)
            => Notifications.Add(HttpContext, TempData, Notifications.Info, message, durable);

        protected void NotifyWarning(string message, bool durable = true)
            => Notifications.Add(HttpContext, TempData, Notifications.Warning, message, durable);
    }

    /// <summary>
    /// Access here rests on one fixed role, whereas Smartstore's admin controllers check the
    /// admin-panel permission.
    /// </summary>
    [Area("Admin")]
    [Authorize(Roles = StandInWeb.AdminRole)]
    public abstract class AdminController : SmartController
    {
    }

    public abstract class PublicController : SmartController
    {
    }
}
