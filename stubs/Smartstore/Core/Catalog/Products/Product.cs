// Stand-in for the host platform (Smartstore): the product entity, its category/manufacturer/media mappings and related enums.
using System.ComponentModel.DataAnnotations;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Localization;
using Smartstore.Core.Security;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Domain;

namespace Smartstore.Core.Catalog.Products
{
    public enum ProductVisibility
    {
        /// <summary>Visible everywhere.</summary>
        Full = 0,
        /// <summary>Only in search results (not in category/brand lists).</summary>
        SearchResults = 10,
        /// <summary>Only on its own product page.</summary>
        ProductPage = 20,
        /// <summary>Nowhere in the storefront.</summary>
        Hidden = 30
    }

    public class Product : EntityWithAttributes, ILocalizedEntity, ISlugSupported, IAclRestricted, IStoreRestricted
    {
        [Required, StringLength(400)]
        [LocalizedProperty]
        public string Name { get; set; }

        [LocalizedProperty]
        public string ShortDescription { get; set; }

        [LocalizedProperty]
        public string FullDescription { get; set; }

        [StringLength(400)]
        public string Sku { get; set; }

        public decimal Price { get; set; }

        public decimal OldPrice { get; set; }

        public bool Published { get; set; }

        public bool Deleted { get; set; }

        public ProductVisibility Visibility { get; set; }

        public int DisplayOrder { get; set; }

        /// <summary>Id of the main picture (a MediaFile), also the first ProductMediaFile.</summary>
        public int? MainPictureId { get; set; }

        public bool LimitedToStores { get; set; }

        public bool SubjectToAcl { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }

        public ICollection<ProductCategory> ProductCategories { get; set; } = new List<ProductCategory>();

        public ICollection<ProductManufacturer> ProductManufacturers { get; set; } = new List<ProductManufacturer>();

        public ICollection<ProductMediaFile> ProductMediaFiles { get; set; } = new List<ProductMediaFile>();
    }

    public class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public Product Product { get; set; }

        public int CategoryId { get; set; }
        public Category Category { get; set; }

        public bool IsFeaturedProduct { get; set; }

        public int DisplayOrder { get; set; }
    }

    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public Product Product { get; set; }

        public int ManufacturerId { get; set; }
        public Manufacturer Manufacturer { get; set; }

        public bool IsFeaturedProduct { get; set; }

        public int DisplayOrder { get; set; }
    }

    /// <summary>A picture (or other media file) of a product.</summary>
    public class ProductMediaFile : BaseEntity
    {
        public int ProductId { get; set; }
        public Product Product { get; set; }

        public int MediaFileId { get; set; }
        public MediaFile MediaFile { get; set; }

        public int DisplayOrder { get; set; }
    }

    /// <summary>The selected variant attributes of a product page request (the stand-in has no variants).</summary>
    public class ProductVariantQuery
    {
        public int BundleItemId { get; set; }

        public Dictionary<string, string> Variants { get; } = new();

        public bool IsEmpty => Variants.Count == 0;
    }
}
