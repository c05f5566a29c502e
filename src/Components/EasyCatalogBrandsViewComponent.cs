using QUALARA.EasyCreator.Services.Catalog;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore;
using Smartstore.Collections;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Web.Components;
using Smartstore.Web.Controllers;
using Smartstore.Web.Models.Catalog;

namespace QUALARA.EasyCreator.Components
{
    /// <summary>
    /// Renders brands/manufacturers. When IDs are provided, only those visible
    /// (published and not deleted) are shown in the saved selection order;
    /// otherwise all visible brands are shown by display order and name.
    /// Renders empty when no brand matches.
    ///
    /// Brand image URL is resolved via <see cref="CatalogHelper.PrepareBrandImageModelAsync"/>
    /// using a pre-loaded media-file dictionary to avoid per-item queries.
    /// </summary>
    public class EasyCatalogBrandsViewComponent : SmartViewComponent
    {
        private readonly SmartDbContext _db;
        private readonly IMediaService _mediaService;
        private readonly CatalogHelper _catalogHelper;

        public EasyCatalogBrandsViewComponent(
            SmartDbContext db,
            IMediaService mediaService,
            CatalogHelper catalogHelper)
        {
            _db = db;
            _mediaService = mediaService;
            _catalogHelper = catalogHelper;
        }

        public async Task<IViewComponentResult> InvokeAsync(CatalogPanelConfig cfg)
        {
            cfg ??= new CatalogPanelConfig();

            var ids = cfg.ManufacturerIds ?? Array.Empty<int>();

            List<Manufacturer> brands;
            // An explicit selection wins over the full list; unpublished or deleted IDs are
            // dropped silently rather than failing the widget.
            if (ids.Length > 0)
            {
                var raw = await _db.Manufacturers
                    .AsNoTracking()
                    .GetManyAsync(ids);

                // The batch load does not keep the requested order, so the saved sequence is
                // restored after filtering.
                brands = raw
                    .Where(m => m.Published && !m.Deleted)
                    .OrderBySequence(ids)
                    .ToList();
            }
            else
            {
                brands = await _db.Manufacturers
                    .AsNoTracking()
                    .Where(m => m.Published && !m.Deleted)
                    .OrderBy(m => m.DisplayOrder)
                    .ThenBy(m => m.Name)
                    .ToListAsync();
            }
            // Empty output keeps the page free of an empty brand grid.
            if (brands.Count == 0)
            {
                return Content(string.Empty);
            }

            // -- Pre-load image files (one batch, no per-item media queries) ----
            var fileIds = brands
                .Select(x => x.MediaFileId ?? 0)
                .Where(x => x != 0)
                .Distinct()
                .ToArray();

            // Keyed by file id so each brand's image resolves from memory; a brand without a media
            // file just finds no entry.
            var files = (await _mediaService.GetFilesByIdsAsync(
                    fileIds,
                    MediaLoadFlags.AsNoTracking))
                .ToDictionarySafe(x => x.Id);

            // -- Map brands with images ------------------------------------------
            var models = new List<BrandModel>();
            foreach (var brand in brands)
            {
                // Runs sequentially per brand because the helper shares the scoped context.
                var bm = await _catalogHelper.PrepareBrandModelAsync(brand);
                bm.Image = await _catalogHelper.PrepareBrandImageModelAsync(brand, bm.Name, files);
                models.Add(bm);
            }

            // Zero or negative columns fall back to four, e.g. Columns = 0 gives a four-column
            // grid.
            ViewData["cols"] = cfg.Columns > 0 ? cfg.Columns : 4;
            ViewData["slider"] = cfg.Slider;
            ViewData["interval"] = cfg.Interval;

            return View(models);
        }
    }
}
