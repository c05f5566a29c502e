// Stand-in for the host platform (Smartstore): the storefront pages (home, product, category) with their widget zones.
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Data;
using Smartstore.Web.Models.Catalog;

namespace Smartstore.Web.Controllers
{
    public class HomePageModel
    {
        public List<Category> Categories { get; set; } = new();
        public List<Product> Products { get; set; } = new();
    }

    public class CategoryPageModel
    {
        public Category Category { get; set; }
        public List<Product> Products { get; set; } = new();
    }

    public class ProductPageModel
    {
        public Product Product { get; set; }
        public Category Category { get; set; }
        public ProductDetailsModel Details { get; set; }
    }

    public class HomeController : PublicController
    {
        private readonly SmartDbContext _db;

        public HomeController(SmartDbContext db) => _db = db;

        [HttpGet("/")]
        public async Task<IActionResult> Index()
        {
            var model = new HomePageModel
            {
                Categories = await _db.Categories.AsNoTracking()
                    .Where(c => c.Published && !c.Deleted)
                    .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name)
                    .ToListAsync(),
                Products = await _db.Products.AsNoTracking()
                    .Where(p => p.Published && !p.Deleted)
                    .OrderBy(p => p.Name)
                    .Take(50)
                    .ToListAsync()
            };
            return View(model);
        }
    }

    public class CatalogController : PublicController
    {
        private readonly SmartDbContext _db;

        public CatalogController(SmartDbContext db) => _db = db;

        // The route value is named "categoryId": widget sources read it to find the page's entity.
        [HttpGet("/category/{categoryId:int}")]
        public async Task<IActionResult> Category(int categoryId)
        {
            var category = await _db.Categories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == categoryId);
            // As with products, only Deleted and Published are checked here, with no
            // access-control or store-mapping check.
            if (category == null || category.Deleted || !category.Published)
                return NotFound();

            var products = await _db.Products.AsNoTracking()
                .Where(p => p.Published && !p.Deleted
                    && _db.ProductCategories.Any(pc => pc.CategoryId == categoryId && pc.ProductId == p.Id))
                .OrderBy(p => p.Name)
                .ToListAsync();

            ViewBag.Title = category.Name;
            return View(new CategoryPageModel { Category = category, Products = products });
        }
    }

    public class ProductController : PublicController
    {
        private readonly SmartDbContext _db;
        private readonly CatalogHelper _catalogHelper;

        public ProductController(SmartDbContext db, CatalogHelper catalogHelper)
        {
            _db = db;
            _catalogHelper = catalogHelper;
        }

        // The route value is named "productId": widget sources read it to find the page's entity.
        [HttpGet("/product/{productId:int}")]
        public async Task<IActionResult> ProductDetails(int productId)
        {
            var product = await _db.Products
                .AsSplitQuery()
                .IncludeMedia()
                .IncludeManufacturers()
                .FirstOrDefaultAsync(p => p.Id == productId);
            // Only the Deleted and Published flags gate this page, whereas Smartstore also applies
            // access-control and store-mapping checks before showing a product.
            if (product == null || product.Deleted || !product.Published)
                return NotFound();

            var categoryId = await _db.ProductCategories.AsNoTracking()
                .Where(pc => pc.ProductId == productId)
                .OrderBy(pc => pc.DisplayOrder)
                .Select(pc => (int?)pc.CategoryId)
                .FirstOrDefaultAsync();
            var category = categoryId == null
                ? null
                : await _db.Categories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == categoryId && c.Published && !c.Deleted);

            ViewBag.Title = product.Name;
            return View(new ProductPageModel
            {
                Product = product,
                Category = category,
                Details = await _catalogHelper.MapProductDetailsPageModelAsync(product, new ProductVariantQuery())
            });
        }
    }
}
