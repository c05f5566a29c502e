/*
 * Renders the full details page of a single product inside a view component, reusing the shop's
 * product view. InvokeAsync takes the first configured product id and loads that product with its
 * media and manufacturers. It renders nothing when the product is missing, hidden or not
 * authorized. Otherwise it maps the details model and renders Product.cshtml through IViewInvoker
 * under a route presented as Product/ProductDetails, returning that HTML directly.
 */
using QUALARA.EasyCreator.Services.Catalog;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Data;
using Smartstore.Core.Stores;
using Smartstore.Web.Components;
using Smartstore.Web.Controllers;
using Smartstore.Web.Models.Catalog;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Smartstore.Core.Widgets;

namespace QUALARA.EasyCreator.Components
{
    public class EasyProductDetailViewComponent : SmartViewComponent
    {
        private readonly SmartDbContext _db;
        private readonly CatalogHelper _catalogHelper;
        private readonly IViewInvoker _viewInvoker;
        private readonly IAclService _aclService;
        private readonly IStoreMappingService _storeMappingService;

        public EasyProductDetailViewComponent(SmartDbContext db, CatalogHelper catalogHelper, IViewInvoker viewInvoker,
            IAclService aclService, IStoreMappingService storeMappingService)
        {
            _db = db;
            _catalogHelper = catalogHelper;
            _viewInvoker = viewInvoker;
            _aclService = aclService;
            _storeMappingService = storeMappingService;
        }

        public async Task<IViewComponentResult> InvokeAsync(CatalogPanelConfig cfg)
        {
            // Only the first ProductIds entry is used. A null config, an empty array or a
            // non-positive id renders empty content.
            var productId = cfg?.ProductIds != null && cfg.ProductIds.Length > 0 ? cfg.ProductIds[0] : 0;
            if (productId <= 0) return Content(string.Empty);

            // AsSplitQuery loads the included media and manufacturer collections in separate SQL
            // queries instead of one joined query.
            var product = await _db.Products
                .AsSplitQuery()
                .IncludeMedia()
                .IncludeManufacturers()
                .Where(p => p.Id == productId)
                .FirstOrDefaultAsync();
            // Deleted or unpublished products render nothing, nor do products the customer's ACL or
            // the store mapping hides.
            if (product == null || product.Deleted || !product.Published) return Content(string.Empty);
            if (!await _aclService.AuthorizeAsync(product) || !await _storeMappingService.AuthorizeAsync(product)) return Content(string.Empty);

            var model = await _catalogHelper.MapProductDetailsPageModelAsync(product, new ProductVariantQuery());

            // The current route data is copied and then controller and action are overwritten, so
            // the product view renders as if reached through Product/ProductDetails without
            // changing the host page's route.
            var routeData = new Microsoft.AspNetCore.Routing.RouteData(ViewContext.RouteData);
            routeData.Values["controller"] = "Product";
            routeData.Values["action"] = "ProductDetails";
            var actionContext = new Microsoft.AspNetCore.Mvc.ActionContext(
                ViewContext.HttpContext, routeData, ViewContext.ActionDescriptor);

            var viewData = new Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<ProductDetailsModel>(
                HttpContext.RequestServices.GetRequiredService<Microsoft.AspNetCore.Mvc.ModelBinding.IModelMetadataProvider>(),
                ViewContext.ModelState)
            {
                Model = model
            };

            var partialResult = new Microsoft.AspNetCore.Mvc.PartialViewResult
            {
                ViewName = "~/Views/Product/Product.cshtml",
                ViewData = viewData,
                TempData = TempData
            };

            var body = await _viewInvoker.InvokePartialViewAsync(actionContext, partialResult);
            return new HtmlContentViewComponentResult(body);
        }
    }
}
