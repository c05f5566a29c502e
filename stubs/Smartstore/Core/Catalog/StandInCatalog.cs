// Stand-in for the host platform (Smartstore): catalog registration and the seed data (categories, brands, products, topics, their pictures).
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SkiaSharp;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Catalog.Search;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Content.Topics;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Web.Models.Catalog;

namespace Smartstore.Core.Catalog
{
    public static class StandInCatalog
    {
        public static void Add(IServiceCollection services)
        {
            services.TryAddScoped<ICategoryService, CategoryService>();
            services.TryAddScoped<ICatalogSearchService, CatalogSearchService>();
            services.TryAddScoped<CatalogHelper>();
        }

        /// <summary>
        /// Seeds (once, when there are no products yet) categories "Apparel" (with sub category "T-Shirts"), "Electronics" and "Books",
        /// three brands, eight products (one unpublished, one with visibility Hidden, one ACL-restricted), their mappings and pictures, and three topics
        /// (one unpublished). Pictures are stored through IMediaService in the "catalog" album when the context has its services.
        /// </summary>
        public static async Task SeedAsync(SmartDbContext db)
        {
            ArgumentNullException.ThrowIfNull(db);
            if (await db.Products.AnyAsync())
                return;

            var now = DateTime.UtcNow;
            await StandInMedia.EnsureAlbumsAsync(db);
            var media = db.ApplicationServices?.GetService<IMediaService>();

            async Task<int?> PictureAsync(string name, SKColor color)
            {
                if (media == null)
                    return null;
                using var stream = new MemoryStream(CreatePicture(color));
                var file = await media.SaveFileAsync("catalog/" + name + ".png", stream, false, DuplicateFileHandling.Rename);
                return file.Id;
            }

            // Categories
            var apparel = new Category { Name = "Apparel", Description = "Clothing for every day.", Published = true, DisplayOrder = 1, CreatedOnUtc = now, UpdatedOnUtc = now };
            var electronics = new Category { Name = "Electronics", Description = "Gadgets and devices.", Published = true, DisplayOrder = 2, CreatedOnUtc = now, UpdatedOnUtc = now };
            var books = new Category { Name = "Books", Description = "Reading matter.", Published = true, DisplayOrder = 3, CreatedOnUtc = now, UpdatedOnUtc = now };
            db.Categories.AddRange(apparel, electronics, books);
            await db.SaveChangesAsync();

            var shirts = new Category { Name = "T-Shirts", Description = "Shirts with short sleeves.", ParentId = apparel.Id, Published = true, DisplayOrder = 1, CreatedOnUtc = now, UpdatedOnUtc = now };
            db.Categories.Add(shirts);
            await db.SaveChangesAsync();

            foreach (var c in new[] { apparel, electronics, books })
                c.TreePath = Category.BuildTreePath(null, c.Id);
            shirts.TreePath = Category.BuildTreePath(apparel.TreePath, shirts.Id);

            // Brands
            var acme = new Manufacturer { Name = "Acme", Description = "Everything, from anvils to rockets.", Published = true, DisplayOrder = 1, MediaFileId = await PictureAsync("brand-acme", SKColors.OrangeRed), CreatedOnUtc = now, UpdatedOnUtc = now };
            var globex = new Manufacturer { Name = "Globex", Description = "Worldwide quality.", Published = true, DisplayOrder = 2, MediaFileId = await PictureAsync("brand-globex", SKColors.SteelBlue), CreatedOnUtc = now, UpdatedOnUtc = now };
            var initech = new Manufacturer { Name = "Initech", Description = "Office electronics.", Published = true, DisplayOrder = 3, MediaFileId = await PictureAsync("brand-initech", SKColors.SeaGreen), CreatedOnUtc = now, UpdatedOnUtc = now };
            db.Manufacturers.AddRange(acme, globex, initech);
            await db.SaveChangesAsync();

            // Products: (name, sku, price, category, brand, featured, published, visibility, acl, color)
            var specs = new (string Name, string Sku, decimal Price, Category Category, Manufacturer Brand, bool Featured, bool Published, ProductVisibility Visibility, bool Acl, SKColor Color)[]
            {
                ("Classic T-Shirt", "TS-001", 19.90m, shirts, acme, true, true, ProductVisibility.Full, false, SKColors.Crimson),
                ("Striped T-Shirt", "TS-002", 24.50m, shirts, globex, false, true, ProductVisibility.Full, false, SKColors.Navy),
                ("Denim Jacket", "AP-010", 89.00m, apparel, globex, true, true, ProductVisibility.Full, false, SKColors.SlateBlue),
                ("Wireless Headphones", "EL-100", 129.00m, electronics, initech, true, true, ProductVisibility.Full, false, SKColors.DimGray),
                ("Smart Watch", "EL-200", 249.00m, electronics, acme, false, true, ProductVisibility.Full, false, SKColors.Teal),
                ("Cookbook", "BK-001", 29.95m, books, null, false, true, ProductVisibility.Full, false, SKColors.Goldenrod),
                ("Prototype Drone", "EL-900", 999.00m, electronics, initech, false, false, ProductVisibility.Full, false, SKColors.Black),
                ("Service Cable", "EL-901", 4.99m, electronics, acme, false, true, ProductVisibility.Hidden, false, SKColors.LightGray),
                ("Members Edition Book", "BK-900", 49.00m, books, null, false, true, ProductVisibility.Full, true, SKColors.Purple)
            };

            var i = 0;
            foreach (var s in specs)
            {
                i++;
                var product = new Product
                {
                    Name = s.Name,
                    Sku = s.Sku,
                    Price = s.Price,
                    OldPrice = i % 3 == 0 ? s.Price * 1.2m : 0m,
                    ShortDescription = $"The {s.Name.ToLowerInvariant()} of the stand-in shop.",
                    FullDescription = $"<p>The <strong>{s.Name}</strong> is a seeded product of the stand-in shop.</p>",
                    Published = s.Published,
                    Visibility = s.Visibility,
                    SubjectToAcl = s.Acl,
                    DisplayOrder = i,
                    CreatedOnUtc = now.AddDays(-i),
                    UpdatedOnUtc = now.AddDays(-i)
                };

                var pictureId = await PictureAsync("product-" + s.Sku.ToLowerInvariant(), s.Color);
                if (pictureId != null)
                {
                    product.MainPictureId = pictureId;
                    product.ProductMediaFiles.Add(new ProductMediaFile { MediaFileId = pictureId.Value, DisplayOrder = 1 });
                }

                product.ProductCategories.Add(new ProductCategory { CategoryId = s.Category.Id, IsFeaturedProduct = s.Featured, DisplayOrder = i });
                if (s.Category == shirts)
                    product.ProductCategories.Add(new ProductCategory { CategoryId = apparel.Id, DisplayOrder = i });
                if (s.Brand != null)
                    product.ProductManufacturers.Add(new ProductManufacturer { ManufacturerId = s.Brand.Id, IsFeaturedProduct = s.Featured, DisplayOrder = 1 });

                db.Products.Add(product);
            }

            // Topics
            var about = new Topic { SystemName = "AboutUs", Title = "About us", Body = "<p>We are the stand-in shop.</p>", IsPublished = true };
            db.Topics.AddRange(
                about,
                new Topic { SystemName = "ShippingInfo", Title = "Shipping & returns", Body = "<p>Shipping is free from 50.00.</p>", IsPublished = true },
                new Topic { SystemName = "DraftNotes", Title = "Draft notes", Body = "<p>Not published yet.</p>", IsPublished = false });
            await db.SaveChangesAsync();

            // A German title and body, so localized values are read in the multi-language paths.
            var german = await db.Languages.AsNoTracking().FirstOrDefaultAsync(x => x.UniqueSeoCode == "de");
            if (german != null)
            {
                db.LocalizedProperties.AddRange(
                    new LocalizedProperty { EntityId = about.Id, LanguageId = german.Id, LocaleKeyGroup = nameof(Topic), LocaleKey = nameof(Topic.Title), LocaleValue = "Über uns" },
                    new LocalizedProperty { EntityId = about.Id, LanguageId = german.Id, LocaleKeyGroup = nameof(Topic), LocaleKey = nameof(Topic.Body), LocaleValue = "<p>Wir sind der Stand-in-Shop.</p>" },
                    new LocalizedProperty { EntityId = apparel.Id, LanguageId = german.Id, LocaleKeyGroup = nameof(Category), LocaleKey = nameof(Category.Name), LocaleValue = "Bekleidung" });
                await db.SaveChangesAsync();
            }
        }

        /// <summary>A 400x400 PNG: a colored square with a lighter circle.</summary>
        private static byte[] CreatePicture(SKColor color)
        {
            var info = new SKImageInfo(400, 400);
            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;
            canvas.Clear(color);
            using (var paint = new SKPaint { Color = SKColors.White.WithAlpha(110), IsAntialias = true })
                canvas.DrawCircle(200, 200, 120, paint);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
    }
}
