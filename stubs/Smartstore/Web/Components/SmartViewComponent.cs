// Stand-in for the host platform (Smartstore): the view component base SmartViewComponent.
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core;
using Smartstore.Core.Localization;

namespace Smartstore.Web.Components
{
    public abstract class SmartViewComponent : ViewComponent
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
    }
}
