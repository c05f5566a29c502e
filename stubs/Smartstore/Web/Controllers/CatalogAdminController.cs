// Stand-in for the host platform (Smartstore): plain admin edit pages of products and categories, with the tabs modules add.
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Events;
using Smartstore.Web.Modelling;
using Smartstore.Web.Rendering.Events;

namespace Smartstore.Web.Controllers
{
    public class CatalogEntityEditModel : EntityModelBase
    {
        public string Name { get; set; }
        public bool Published { get; set; }

        /// <summary>"Product" or "Category" (set by the page, not posted).</summary>
        public string EntityName { get; set; }

        /// <summary>Module tabs (from TabStripCreated).</summary>
        public List<TabItem> Tabs { get; set; } = new();
    }

    /// <summary>
    /// GET publishes TabStripCreated ("product-edit" / "category-edit") and shows the tabs the consumers add;
    /// POST applies Name and Published, publishes ModelBoundEvent with the posted form, then saves.
    /// </summary>
    public class CatalogAdminController : AdminController
    {
        private readonly SmartDbContext _db;
        private readonly IEventPublisher _eventPublisher;

        public CatalogAdminController(SmartDbContext db, IEventPublisher eventPublisher)
        {
            _db = db;
            _eventPublisher = eventPublisher;
        }

        [HttpGet("/admin/product/edit/{id:int}")]
        public async Task<IActionResult> ProductEdit(int id)
        {
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && !x.Deleted);
            if (product == null)
                return NotFound();

            return await EditViewAsync("product-edit", new CatalogEntityEditModel { Id = id, Name = product.Name, Published = product.Published });
        }

        [HttpPost("/admin/product/edit/{id:int}")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ProductEdit(int id, CatalogEntityEditModel model)
        {
            var product = await _db.Products.FirstOrDefaultAsync(x => x.Id == id && !x.Deleted);
            if (product == null)
                return NotFound();

            model.Id = id;
            // Only Name and Published are taken from the form here, unlike Smartstore's edit page,
            // which maps the whole edit model.
            product.Name = model.Name.NullEmpty() ?? product.Name;
            product.Published = model.Published;
            product.UpdatedOnUtc = DateTime.UtcNow;
            await _eventPublisher.PublishAsync(new ModelBoundEvent(model, product, Request.Form));
            await _db.SaveChangesAsync();

            NotifySuccess("The product has been updated.");
            return RedirectToAction(nameof(ProductEdit), new { id });
        }

        [HttpGet("/admin/category/edit/{id:int}")]
        public async Task<IActionResult> CategoryEdit(int id)
        {
            var category = await _db.Categories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && !x.Deleted);
            if (category == null)
                return NotFound();

            return await EditViewAsync("category-edit", new CatalogEntityEditModel { Id = id, Name = category.Name, Published = category.Published });
        }

        [HttpPost("/admin/category/edit/{id:int}")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CategoryEdit(int id, CatalogEntityEditModel model)
        {
            var category = await _db.Categories.FirstOrDefaultAsync(x => x.Id == id && !x.Deleted);
            if (category == null)
                return NotFound();

            model.Id = id;
            // As with products, only Name and Published are applied, unlike Smartstore, which maps
            // the whole category model.
            category.Name = model.Name.NullEmpty() ?? category.Name;
            category.Published = model.Published;
            category.UpdatedOnUtc = DateTime.UtcNow;
            await _eventPublisher.PublishAsync(new ModelBoundEvent(model, category, Request.Form));
            await _db.SaveChangesAsync();

            NotifySuccess("The category has been updated.");
            return RedirectToAction(nameof(CategoryEdit), new { id });
        }

        private async Task<IActionResult> EditViewAsync(string tabStripName, CatalogEntityEditModel model)
        {
            model.EntityName = tabStripName == "product-edit" ? "Product" : "Category";
            var e = new TabStripCreated(tabStripName, model);
            await _eventPublisher.PublishAsync(e);
            model.Tabs = e.Tabs;

            ViewData["Title"] = $"Edit {model.EntityName.ToLowerInvariant()}: {model.Name}";
            return View("Edit", model);
        }
    }
}
