// Stand-in for the host platform (Smartstore): storefront catalog view models (brand, image, product summary, product details).
using Newtonsoft.Json;
using Smartstore.Core.Content.Media;
using Smartstore.Web.Modelling;

namespace Smartstore.Web.Models.Catalog
{
    public enum ProductSummaryViewMode
    {
        Grid,
        List,
        Compact
    }

    /// <summary>A picture of a model; Url is null when there is no picture.</summary>
    public class ImageModel : ModelBase
    {
        [JsonIgnore]
        public MediaFileInfo File { get; set; }

        public int? Id { get; set; }
        public string Url { get; set; }
        public string ThumbUrl { get; set; }
        public int ThumbSize { get; set; }
        public string Alt { get; set; }
        public string Title { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }

        public bool HasImage => !string.IsNullOrEmpty(Url);
    }

    public class BrandModel : EntityModelBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int DisplayOrder { get; set; }
        public ImageModel Image { get; set; }
    }

    public class ProductSummaryMappingSettings
    {
        public ProductSummaryViewMode ViewMode { get; set; }
        public bool MapPrices { get; set; } = true;
        public bool MapPictures { get; set; } = true;
        public bool MapShortDescription { get; set; }
        public bool MapManufacturers { get; set; }
        public int ThumbnailSize { get; set; }
    }

    public class ProductSummaryModel : ModelBase
    {
        public List<SummaryItem> Items { get; set; } = new();
        public ProductSummaryViewMode ViewMode { get; set; }
        public bool AllowViewModeChanging { get; set; } = true;
        public int ThumbSize { get; set; }
        public bool ShowPrice { get; set; } = true;
        public bool ShowDescription { get; set; }
        public bool ShowBrand { get; set; }

        public class SummaryItem : EntityModelBase
        {
            public string Name { get; set; }
            public string ShortDescription { get; set; }
            public string Sku { get; set; }
            /// <summary>Storefront product page, "/product/{id}".</summary>
            public string DetailUrl { get; set; }
            public decimal PriceValue { get; set; }
            /// <summary>The price in the working currency, formatted.</summary>
            public string Price { get; set; }
            public string OldPrice { get; set; }
            public ImageModel Image { get; set; }
            public BrandModel Brand { get; set; }
        }
    }

    public class ProductDetailsModel : EntityModelBase
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        /// <summary>HTML.</summary>
        public string FullDescription { get; set; }
        public string Sku { get; set; }
        public string DetailUrl { get; set; }
        public decimal PriceValue { get; set; }
        public string Price { get; set; }
        public string OldPrice { get; set; }
        public bool Published { get; set; }
        public ImageModel Image { get; set; }
        public List<ImageModel> Images { get; set; } = new();
        public List<BrandModel> Brands { get; set; } = new();
    }
}
