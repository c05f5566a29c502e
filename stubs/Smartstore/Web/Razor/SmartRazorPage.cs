// Stand-in for the host platform (Smartstore): the Razor page base with T() localization.
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core;
using Smartstore.Core.Localization;

namespace Smartstore.Web.Razor
{
    public abstract class SmartRazorPage<TModel> : RazorPage<TModel>
    {
        private Localizer _localizer;
        private ICommonServices _services;

        public ICommonServices CommonServices
            => _services ??= Context.RequestServices.GetRequiredService<ICommonServices>();

        public LocalizedString T(string key, params object[] args)
        {
            _localizer ??= Context.RequestServices.GetRequiredService<Localizer>();
            return _localizer(key, args);
        }
    }

    public abstract class SmartRazorPage : SmartRazorPage<dynamic>
    {
    }
}
