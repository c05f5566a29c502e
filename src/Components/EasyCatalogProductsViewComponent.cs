/*
 * Picks storefront products from a panel configuration and renders them as a grid summary model,
 * passing the column, slider and interval settings through ViewData. InvokeAsync hands selection
 * to GetProductsAsync, which takes one of two paths. The manual path loads explicit ids and
 * filters them itself. The search path builds a CatalogSearchQuery from the picking mode, brand,
 * category and size limits. An empty selection renders empty content rather than an empty grid.
 */
using QUALARA.EasyCreator.Services.Catalog;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Core.Stores;
using Smartstore.Utilities;
using Smartstore.Web.Components;
using Smartstore.Web.Controllers;
using Smartstore.Web.Models.Catalog;

namespace QUALARA.EasyCreator.Components
{
    public class EasyCatalogProductsViewComponent : SmartViewComponent
    {
        private readonly SmartDbContext _db;
        private readonly CatalogHelper _catalogHelper;
        private readonly ICatalogSearchService _catalogSearchService;
        private readonly ICategoryService _categoryService;
        private readonly IAclService _aclService;
        private readonly IStoreMappingService _storeMappingService;

        public EasyCatalogProductsViewComponent(
            SmartDbContext db,
            CatalogHelper catalogHelper,
            ICatalogSearchService catalogSearchService,
            ICategoryService categoryService,
            IAclService aclService,
            IStoreMappingService storeMappingService)
        {
            _db = db;
            _catalogHelper = catalogHelper;
            _catalogSearchService = catalogSearchService;
            _categoryService = categoryService;
            _aclService = aclService;
            _storeMappingService = storeMappingService;
        }

        public async Task<IViewComponentResult> InvokeAsync(CatalogPanelConfig cfg)
        {
            cfg ??= new CatalogPanelConfig();

            var storeId = Services.StoreContext.CurrentStoreIdIfMultiStoreMode;
            var products = await GetProductsAsync(cfg, storeId);

            if (products.Count == 0)
            {
                return Content(string.Empty);
            }

            var mappingSettings = _catalogHelper.GetBestFitProductSummaryMappingSettings(
                ProductSummaryViewMode.Grid);

            // The model is fixed to grid mode with view-mode switching turned off.
            var model = await _catalogHelper.MapProductSummaryModelAsync(products, mappingSettings);
            model.ViewMode = ProductSummaryViewMode.Grid;
            model.AllowViewModeChanging = false;

            // Zero or negative Columns fall back to four.
            ViewData["cols"] = cfg.Columns > 0 ? cfg.Columns : 4;
            ViewData["slider"] = cfg.Slider;
            ViewData["interval"] = cfg.Interval;

            return View(model);
        }

        private async Task<IList<Product>> GetProductsAsync(CatalogPanelConfig cfg, int storeId)
        {
            // A null Picking counts as "latest", and lowercasing lets "Manual" or "TOP" match the
            // literals below. An unrecognised value still takes the search path, with no CreatedOn
            // sort and featuredOnly left null.
            var picking = (cfg.Picking ?? "latest").ToLowerInvariant();

            if (picking == "manual")
            {
                var ids = cfg.ProductIds ?? Array.Empty<int>();
                if (ids.Length == 0)
                {
                    return new List<Product>();
                }

                // This path skips the search query's visibility filters, so publish state,
                // deletion, ACL and store mapping are checked for each loaded product in the loop
                // below.
                var raw = await _db.Products
                    .AsNoTracking()
                    .SelectSummary()
                    .GetManyAsync(ids);

                var filtered = new List<Product>();
                foreach (var p in raw)
                {
                    if (!p.Published || p.Deleted)
                    {
                        continue;
                    }

                    if (!await _aclService.AuthorizeAsync(p))
                    {
                        continue;
                    }

                    if (!await _storeMappingService.AuthorizeAsync(p))
                    {
                        continue;
                    }

                    filtered.Add(p);
                }

                // OrderBySequence restores the configured order, so ids [7, 3, 9] come back as 7,
                // 3, 9 whatever order the database returned. MaxItems and Rows do not limit this
                // path.
                return filtered.OrderBySequence(ids).ToList();
            }

            // Only top and deeptop pass true to the brand and category filters; every other mode
            // passes null.
            var featuredOnly = picking == "top" || picking == "deeptop"
                ? true
                : (bool?)null;

            var query = new CatalogSearchQuery()
                .VisibleOnly(Services.WorkContext.CurrentCustomer)
                .WithVisibility(ProductVisibility.Full)
                .HasStoreId(storeId)
                .WithLanguage(Services.WorkContext.WorkingLanguage)
                .WithCurrency(Services.WorkContext.WorkingCurrency);

            if (picking == "latest" || picking == "deeplatest")
            {
                query = query.SortBy(ProductSortingEnum.CreatedOn);
            }

            // Hits stay off while the query is built, so the random branch's count search does not
            // load products. They are switched back on before the final search.
            query = query.BuildHits(false);

            if (cfg.ManufacturerId > 0)
            {
                query = query.WithManufacturerIds(featuredOnly, cfg.ManufacturerId);
            }

            if (cfg.CategoryId > 0)
            {
                string treePath = null;
                // Only the deep modes look up the category's tree path, so that subcategories are
                // included. If the category is not in the visible tree, the path stays null and
                // the query falls back to the single category id.
                if (picking.StartsWith("deep"))
                {
                    var tree = await _categoryService.GetCategoryTreeAsync(includeHidden: false, storeId: storeId);
                    treePath = tree.SelectNodeById(cfg.CategoryId)?.GetTreePath();
                }

                if (treePath.HasValue())
                {
                    query = query.WithCategoryTreePath(treePath, featuredOnly, includeSubTree: true);
                }
                else
                {
                    query = query.WithCategoryIds(featuredOnly, cfg.CategoryId);
                }
            }
            else if (featuredOnly == true && cfg.ManufacturerId <= 0)
            {
                // Without a category or brand, "top" takes the products featured in any category.
                var categoryIds = await _db.Categories.Where(c => !c.Deleted).Select(c => c.Id).ToArrayAsync();
                query = query.WithCategoryIds(featuredOnly, categoryIds);
            }

            // Example: MaxItems 12, Rows 2, Columns 3 and no slider give min(12, 6) = 6. MaxItems
            // 0 becomes 1. With the slider on, Rows are ignored. Columns of zero count as one
            // here.
            var max = Math.Max(1, cfg.MaxItems);
            if (cfg.Rows > 0 && !cfg.Slider)
            {
                max = Math.Min(max, cfg.Rows * Math.Max(1, cfg.Columns));
            }

            if (picking == "random" || picking == "deeprandom")
            {
                var totals = await _catalogSearchService.SearchAsync(query);
                // Random mode takes a contiguous window at a random offset, not scattered
                // products. With 50 hits and max 6, the skip is drawn from 0 to 44. With fewer
                // hits than max, the skip is 0. This costs one extra search.
                var skip = CommonHelper.GenerateRandomInteger(0, Math.Max(0, totals.TotalHitsCount - max));
                query = query.Slice(skip, max);
            }
            else
            {
                query = query.Slice(0, max);
            }

            query = query.BuildHits(true);

            var result = await _catalogSearchService.SearchAsync(query);
            return (await result.GetHitsAsync()).ToList();
        }
    }
}
