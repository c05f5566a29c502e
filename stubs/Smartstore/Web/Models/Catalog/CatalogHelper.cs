// Stand-in for the host platform (Smartstore): CatalogHelper, maps catalog entities to the storefront view models.
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;

namespace Smartstore.Web.Models.Catalog
{
    public class CatalogHelper
    {
        private readonly SmartDbContext _db;
        private readonly IMediaService _mediaService;
        private readonly IWorkContext _workContext;
        private readonly MediaSettings _mediaSettings;

        public CatalogHelper(SmartDbContext db, IMediaService mediaService, IWorkContext workContext, MediaSettings mediaSettings)
        {
            _db = db;
            _mediaService = mediaService;
            _workContext = workContext;
            _mediaSettings = mediaSettings;
        }

        public Task<BrandModel> PrepareBrandModelAsync(Manufacturer brand)
        {
            ArgumentNullException.ThrowIfNull(brand);
            return Task.FromResult(new BrandModel
            {
                Id = brand.Id,
                Name = brand.GetLocalized(x => x.Name),
                Description = brand.GetLocalized(x => x.Description),
                DisplayOrder = brand.DisplayOrder
            });
        }

        /// <summary>The brand's logo from the preloaded files (loaded when missing there).</summary>
        public async Task<ImageModel> PrepareBrandImageModelAsync(Manufacturer brand, string localizedName, IDictionary<int, MediaFileInfo> files = null)
        {
            ArgumentNullException.ThrowIfNull(brand);
            MediaFileInfo file = null;
            if (brand.MediaFileId is int fileId && fileId > 0 && (files == null || !files.TryGetValue(fileId, out file)))
                file = await _mediaService.GetFileByIdAsync(fileId, MediaLoadFlags.AsNoTracking);

            return CreateImageModel(file, _mediaSettings.ManufacturerThumbPictureSize, localizedName);
        }

        public ProductSummaryMappingSettings GetBestFitProductSummaryMappingSettings(ProductSummaryViewMode viewMode)
        {
            return new ProductSummaryMappingSettings
            {
                ViewMode = viewMode,
                MapPrices = true,
                MapPictures = true,
                MapShortDescription = viewMode == ProductSummaryViewMode.List,
                MapManufacturers = viewMode != ProductSummaryViewMode.Compact,
                ThumbnailSize = _mediaSettings.ProductThumbPictureSize
            };
        }

        public async Task<ProductSummaryModel> MapProductSummaryModelAsync(IList<Product> products, ProductSummaryMappingSettings settings)
        {
            ArgumentNullException.ThrowIfNull(products);
            settings ??= GetBestFitProductSummaryMappingSettings(ProductSummaryViewMode.Grid);

            var model = new ProductSummaryModel
            {
                ViewMode = settings.ViewMode,
                ThumbSize = settings.ThumbnailSize,
                ShowPrice = settings.MapPrices,
                ShowDescription = settings.MapShortDescription,
                ShowBrand = settings.MapManufacturers
            };
            if (products.Count == 0)
                return model;

            var ids = products.Select(x => x.Id).ToArray();
            var pictures = settings.MapPictures ? await LoadPicturesAsync(products) : new Dictionary<int, List<MediaFileInfo>>();
            var brands = settings.MapManufacturers
                ? (await _db.ProductManufacturers.AsNoTracking().Include(x => x.Manufacturer)
                    .Where(x => ids.Contains(x.ProductId) && x.Manufacturer.Published && !x.Manufacturer.Deleted)
                    .OrderBy(x => x.DisplayOrder)
                    .ToListAsync())
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(g => g.Key, g => g.First().Manufacturer)
                : new Dictionary<int, Manufacturer>();

            foreach (var product in products)
            {
                var name = product.GetLocalized(x => x.Name).Value;
                var item = new ProductSummaryModel.SummaryItem
                {
                    Id = product.Id,
                    Name = name,
                    ShortDescription = settings.MapShortDescription ? product.GetLocalized(x => x.ShortDescription).Value : null,
                    Sku = product.Sku,
                    DetailUrl = GetProductUrl(product),
                    PriceValue = product.Price,
                    Price = settings.MapPrices ? FormatPrice(product.Price) : null,
                    OldPrice = settings.MapPrices && product.OldPrice > product.Price ? FormatPrice(product.OldPrice) : null,
                    Image = CreateImageModel(pictures.TryGetValue(product.Id, out var files) ? files.FirstOrDefault() : null, settings.ThumbnailSize, name)
                };

                if (brands.TryGetValue(product.Id, out var brand))
                    item.Brand = await PrepareBrandModelAsync(brand);

                model.Items.Add(item);
            }

            return model;
        }

        /// <summary>
        /// The query argument is ignored here, so no attribute selection or variant combination
        /// applies. Prices are Product.Price converted by the working currency's rate only, without
        /// the tax, discount or tier-price calculation that Smartstore applies.
        /// </summary>
        public async Task<ProductDetailsModel> MapProductDetailsPageModelAsync(Product product, ProductVariantQuery query)
        {
            ArgumentNullException.ThrowIfNull(product);

            var name = product.GetLocalized(x => x.Name).Value;
            var model = new ProductDetailsModel
            {
                Id = product.Id,
                Name = name,
                ShortDescription = product.GetLocalized(x => x.ShortDescription).Value,
                FullDescription = product.GetLocalized(x => x.FullDescription, true).Value,
                Sku = product.Sku,
                DetailUrl = GetProductUrl(product),
                PriceValue = product.Price,
                Price = FormatPrice(product.Price),
                OldPrice = product.OldPrice > product.Price ? FormatPrice(product.OldPrice) : null,
                Published = product.Published
            };

            var pictures = await LoadPicturesAsync(new[] { product });
            if (pictures.TryGetValue(product.Id, out var files))
                model.Images = files.Select(f => CreateImageModel(f, _mediaSettings.ProductThumbPictureSize, name)).ToList();
            model.Image = model.Images.FirstOrDefault() ?? CreateImageModel(null, _mediaSettings.ProductThumbPictureSize, name);

            var brands = await _db.ProductManufacturers.AsNoTracking().Include(x => x.Manufacturer)
                .Where(x => x.ProductId == product.Id && x.Manufacturer.Published && !x.Manufacturer.Deleted)
                .OrderBy(x => x.DisplayOrder)
                .Select(x => x.Manufacturer)
                .ToListAsync();
            foreach (var brand in brands)
            {
                var brandModel = await PrepareBrandModelAsync(brand);
                brandModel.Image = await PrepareBrandImageModelAsync(brand, brandModel.Name);
                model.Brands.Add(brandModel);
            }

            return model;
        }

        /// <summary>
        /// Builds an id-based path, whereas Smartstore's storefront links products by their SEO
        /// slug.
        /// </summary>
        private static string GetProductUrl(Product product) => "/product/" + product.Id;

        /// <summary>Picture files per product: the ProductMediaFiles by DisplayOrder, else the MainPictureId.</summary>
        private async Task<Dictionary<int, List<MediaFileInfo>>> LoadPicturesAsync(IEnumerable<Product> products)
        {
            var list = products.ToList();
            var ids = list.Select(x => x.Id).ToArray();
            var links = await _db.Set<ProductMediaFile>().AsNoTracking()
                .Where(x => ids.Contains(x.ProductId))
                .OrderBy(x => x.DisplayOrder)
                .Select(x => new { x.ProductId, x.MediaFileId })
                .ToListAsync();

            var fileIdsByProduct = list.ToDictionary(
                x => x.Id,
                x =>
                {
                    var fileIds = links.Where(l => l.ProductId == x.Id).Select(l => l.MediaFileId).ToList();
                    if (x.MainPictureId is int main && main > 0)
                    {
                        fileIds.Remove(main);
                        fileIds.Insert(0, main);
                    }
                    return fileIds;
                });

            var files = (await _mediaService.GetFilesByIdsAsync(fileIdsByProduct.Values.SelectMany(x => x).Distinct().ToArray(), MediaLoadFlags.AsNoTracking))
                .Where(x => !x.File.Deleted)
                .ToDictionary(x => x.Id);

            return fileIdsByProduct.ToDictionary(
                x => x.Key,
                x => x.Value.Where(files.ContainsKey).Select(id => files[id]).ToList());
        }

        private static ImageModel CreateImageModel(MediaFileInfo file, int thumbSize, string name)
        {
            return new ImageModel
            {
                File = file,
                Id = file?.Id,
                Url = file?.GetUrl(),
                ThumbUrl = file?.GetUrl(thumbSize, string.Empty),
                ThumbSize = thumbSize,
                Alt = file?.Alt ?? name,
                Title = file?.Title ?? name,
                Width = file?.Width,
                Height = file?.Height
            };
        }

        private string FormatPrice(decimal amount)
        {
            var currency = _workContext.WorkingCurrency;
            var value = amount * (currency != null && currency.Rate > 0 ? currency.Rate : 1m);

            if (!string.IsNullOrEmpty(currency?.DisplayLocale))
            {
                try
                {
                    var culture = (CultureInfo)CultureInfo.GetCultureInfo(currency.DisplayLocale).Clone();
                    culture.NumberFormat.CurrencySymbol = culture.NumberFormat.CurrencySymbol.Length > 0 && culture.NumberFormat.CurrencySymbol != "¤"
                        ? culture.NumberFormat.CurrencySymbol
                        : currency.CurrencyCode;
                    return value.ToString("C", culture);
                }
                catch (CultureNotFoundException)
                {
                }
            }

            return value.ToString("N2", CultureInfo.InvariantCulture) + (currency != null ? " " + currency.CurrencyCode : string.Empty);
        }
    }
}
