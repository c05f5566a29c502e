using System;
using QUALARA.EasyCreator.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Smartstore;
using Smartstore.Core.Localization;
using Smartstore.Core.Widgets;

namespace QUALARA.EasyCreator.Filters
{
    /// <summary>
    /// Adds a "Blog" link to the main menu when the Blog feature is enabled. Registered
    /// as a result filter so it runs on every HTML page render and injects the link
    /// into the "header_menu_special" zone. The href is generated from the "EcBlog" route.
    /// </summary>
    public class BlogMenuFilter : IResultFilter
    {
        private readonly IEasyCreatorFeatures _features;
        private readonly IWidgetProvider _widgetProvider;
        private readonly Lazy<ILocalizationService> _localizationService;
        private readonly Lazy<IUrlHelper> _urlHelper;

        public BlogMenuFilter(
            IEasyCreatorFeatures features,
            IWidgetProvider widgetProvider,
            Lazy<ILocalizationService> localizationService,
            Lazy<IUrlHelper> urlHelper)
        {
            _features = features;
            _widgetProvider = widgetProvider;
            _localizationService = localizationService;
            _urlHelper = urlHelper;
        }

        public void OnResultExecuting(ResultExecutingContext filterContext)
        {
            // Non-HTML results such as JSON or redirects are skipped, so the link is registered
            // only for pages that render a menu.
            if (!_features.BlogActive || !filterContext.Result.IsHtmlViewResult())
            {
                return;
            }

            // A missing resource falls back to "Blog" without logging, so shops without the
            // translation still show a title.
            var title = _localizationService.Value
                .GetResource("Plugins.QUALARA.EasyCreator.Blog.MenuTitle", logIfNotFound: false, defaultValue: "Blog");

            var href = _urlHelper.Value.RouteUrl("EcBlog");
            // The title is inserted unencoded into the markup, and single quotes delimit href.
            var navbar = $"<a class='menubar-link' href='{href}'>{title}</a>";

            // Registered on each page render with ordering value 50 within the
            // "header_menu_special" zone.
            _widgetProvider.RegisterHtml("header_menu_special", new HtmlString(navbar), 50);
        }

        public void OnResultExecuted(ResultExecutedContext filterContext)
        {
        }
    }
}
