// Stand-in for the host platform (Smartstore): product query extensions (SelectSummary, IncludeMedia, IncludeManufacturers).
using Microsoft.EntityFrameworkCore;

namespace Smartstore.Core.Catalog.Products
{
    public static class ProductQueryExtensions
    {
        /// <summary>Loads the columns product lists need (no FullDescription). The result is untracked.</summary>
        public static IQueryable<Product> SelectSummary(this IQueryable<Product> query)
        {
            return query.Select(x => new Product
            {
                Id = x.Id,
                Name = x.Name,
                ShortDescription = x.ShortDescription,
                Sku = x.Sku,
                Price = x.Price,
                OldPrice = x.OldPrice,
                Published = x.Published,
                Deleted = x.Deleted,
                Visibility = x.Visibility,
                DisplayOrder = x.DisplayOrder,
                MainPictureId = x.MainPictureId,
                LimitedToStores = x.LimitedToStores,
                SubjectToAcl = x.SubjectToAcl,
                CreatedOnUtc = x.CreatedOnUtc,
                UpdatedOnUtc = x.UpdatedOnUtc
            });
        }

        /// <summary>Includes the product's media files (ProductMediaFiles with MediaFile).</summary>
        public static IQueryable<Product> IncludeMedia(this IQueryable<Product> query)
            => query.Include(x => x.ProductMediaFiles.OrderBy(pm => pm.DisplayOrder)).ThenInclude(pm => pm.MediaFile);

        /// <summary>Includes the product's manufacturers (ProductManufacturers with Manufacturer).</summary>
        public static IQueryable<Product> IncludeManufacturers(this IQueryable<Product> query)
            => query.Include(x => x.ProductManufacturers.OrderBy(pm => pm.DisplayOrder)).ThenInclude(pm => pm.Manufacturer);
    }
}
