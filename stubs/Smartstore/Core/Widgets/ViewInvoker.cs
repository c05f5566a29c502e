// Stand-in for the host platform (Smartstore): IViewInvoker, renders a (partial) view to HTML with the MVC view engine.
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;

namespace Smartstore.Core.Widgets
{
    public interface IViewInvoker
    {
        Task<IHtmlContent> InvokePartialViewAsync(ActionContext actionContext, PartialViewResult result);
        Task<IHtmlContent> InvokeViewAsync(ActionContext actionContext, ViewResult result);
    }

    public class ViewInvoker : IViewInvoker
    {
        public Task<IHtmlContent> InvokePartialViewAsync(ActionContext actionContext, PartialViewResult result)
            => RenderAsync(actionContext, result.ViewName, result.ViewEngine, result.ViewData, result.TempData, isMainPage: false);

        public Task<IHtmlContent> InvokeViewAsync(ActionContext actionContext, ViewResult result)
            => RenderAsync(actionContext, result.ViewName, result.ViewEngine, result.ViewData, result.TempData, isMainPage: true);

        private static async Task<IHtmlContent> RenderAsync(
            ActionContext actionContext,
            string viewName,
            IViewEngine viewEngine,
            ViewDataDictionary viewData,
            ITempDataDictionary tempData,
            bool isMainPage)
        {
            ArgumentNullException.ThrowIfNull(actionContext);
            var services = actionContext.HttpContext.RequestServices;

            viewEngine ??= services.GetRequiredService<ICompositeViewEngine>();
            viewName ??= actionContext.RouteData.Values["action"] as string;

            var found = viewEngine.GetView(executingFilePath: null, viewPath: viewName, isMainPage: isMainPage);
            if (!found.Success)
                found = viewEngine.FindView(actionContext, viewName, isMainPage);
            if (!found.Success)
                throw new InvalidOperationException(
                    $"The view '{viewName}' was not found. Searched: {string.Join(", ", found.SearchedLocations ?? Enumerable.Empty<string>())}");

            viewData ??= new ViewDataDictionary(services.GetRequiredService<IModelMetadataProvider>(), actionContext.ModelState);
            tempData ??= services.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(actionContext.HttpContext);

            using var writer = new StringWriter();
            var viewContext = new ViewContext(actionContext, found.View, viewData, tempData, writer, new HtmlHelperOptions());
            try
            {
                await found.View.RenderAsync(viewContext);
            }
            finally
            {
                (found.View as IDisposable)?.Dispose();
            }
            return new HtmlString(writer.ToString());
        }
    }
}
