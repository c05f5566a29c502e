/*
 * Before each MVC result runs, registers the Browse-button view component in the "file_uploader"
 * widget zone and the Summernote media component in the "scripts" zone, but only for HTML view
 * results and only while the media manager feature is active. Registration happens per request,
 * before the view renders, so those zones are filled during rendering.
 */
using QUALARA.EasyCreator.Components;
using QUALARA.EasyCreator.Services;
using Microsoft.AspNetCore.Mvc.Filters;
using Smartstore;
using Smartstore.Core.Widgets;

namespace QUALARA.EasyCreator.Filters
{
    /// <summary>
    /// Global result filter that registers EasyCreator's view components:
    ///  - "file_uploader" zone: Browse button for Summernote editors
    ///  - "scripts" zone: Summernote media component
    /// </summary>
    public class BrowseButtonFilter : IResultFilter
    {
        private readonly IWidgetProvider _widgetProvider;
        private readonly IEasyCreatorFeatures _features;

        public BrowseButtonFilter(IWidgetProvider widgetProvider, IEasyCreatorFeatures features)
        {
            _widgetProvider = widgetProvider;
            _features = features;
        }

        public void OnResultExecuting(ResultExecutingContext context)
        {
            // Skips JSON, redirects and other non-view results, which render no widget zones.
            if (!context.Result.IsHtmlViewResult())
            {
                return;
            }

            // When the feature is off, neither component is registered, so neither zone gets them.
            if (!_features.MediaManagerActive)
            {
                return;
            }

            _widgetProvider.RegisterViewComponent<BrowseButtonViewComponent>("file_uploader");
            _widgetProvider.RegisterViewComponent<SummernoteMediaViewComponent>("scripts");
        }

        /// <summary>
        /// Required by IResultFilter; nothing is done after the result runs.
        /// </summary>
        public void OnResultExecuted(ResultExecutedContext context)
        {
        }
    }
}
