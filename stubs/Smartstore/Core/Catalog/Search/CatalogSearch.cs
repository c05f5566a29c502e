// Stand-in for the host platform (Smartstore): catalog search (CatalogSearchQuery, ICatalogSearchService) as an EF query over products.
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Common;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Stores;

namespace Smartstore.Core.Catalog.Search
{
    public enum ProductSortingEnum
    {
        Relevance = 0,
        NameAsc = 5,
        NameDesc = 6,
        PriceAsc = 10,
        PriceDesc = 11,
        CreatedOn = 15,
        CreatedOnAsc = 16
    }

    /// <summary>A product search. Each fluent member returns the same query.</summary>
    public class CatalogSearchQuery
    {
        public CatalogSearchQuery(string term = null)
        {
            Term = term;
        }

        public string Term { get; private set; }
        public bool? PublishedOnly { get; private set; }
        public bool VisibleOnlyFor { get; private set; }
        /// <summary>The customer of VisibleOnly (null: a guest).</summary>
        public Customer VisibleFor { get; private set; }
        public ProductVisibility? Visibility { get; private set; }
        public int StoreId { get; private set; }
        public Language Language { get; private set; }
        public Currency Currency { get; private set; }
        public ProductSortingEnum SortOrder { get; private set; } = ProductSortingEnum.Relevance;
        public bool BuildHitsEnabled { get; private set; } = true;
        public int Skip { get; private set; }
        public int Take { get; private set; } = int.MaxValue;
        public int[] ManufacturerIds { get; private set; }
        public bool? ManufacturerFeaturedOnly { get; private set; }
        public int[] CategoryIds { get; private set; }
        public bool? CategoryFeaturedOnly { get; private set; }
        public string CategoryTreePath { get; private set; }
        public bool CategoryIncludeSubTree { get; private set; }

        /// <summary>Published, not deleted, and (for non-admins) not ACL-restricted products.</summary>
        public CatalogSearchQuery VisibleOnly(Customer customer)
        {
            PublishedOnly = true;
            VisibleOnlyFor = true;
            VisibleFor = customer;
            return this;
        }

        /// <summary>Products at least this visible (Full &lt; SearchResults &lt; ProductPage &lt; Hidden).</summary>
        public CatalogSearchQuery WithVisibility(ProductVisibility visibility)
        {
            Visibility = visibility;
            return this;
        }

        /// <summary>Products available in the store (0 = no store filter).</summary>
        public CatalogSearchQuery HasStoreId(int storeId)
        {
            StoreId = storeId;
            return this;
        }

        public CatalogSearchQuery WithLanguage(Language language)
        {
            Language = language;
            return this;
        }

        public CatalogSearchQuery WithCurrency(Currency currency)
        {
            Currency = currency;
            return this;
        }

        public CatalogSearchQuery SortBy(ProductSortingEnum sorting)
        {
            SortOrder = sorting;
            return this;
        }

        /// <summary>false: the search only counts (GetHitsAsync answers an empty list).</summary>
        public CatalogSearchQuery BuildHits(bool build)
        {
            BuildHitsEnabled = build;
            return this;
        }

        public CatalogSearchQuery Slice(int skip, int take)
        {
            Skip = Math.Max(0, skip);
            Take = take <= 0 ? int.MaxValue : take;
            return this;
        }

        /// <summary>Products mapped to one of the manufacturers; featuredOnly true/false filters the mapping's featured flag, null does not.</summary>
        public CatalogSearchQuery WithManufacturerIds(bool? featuredOnly, params int[] ids)
        {
            ManufacturerFeaturedOnly = featuredOnly;
            ManufacturerIds = (ids ?? Array.Empty<int>()).Where(x => x > 0).Distinct().ToArray();
            return this;
        }

        /// <summary>Products mapped to one of the categories.</summary>
        public CatalogSearchQuery WithCategoryIds(bool? featuredOnly, params int[] ids)
        {
            CategoryFeaturedOnly = featuredOnly;
            CategoryIds = (ids ?? Array.Empty<int>()).Where(x => x > 0).Distinct().ToArray();
            return this;
        }

        /// <summary>Products mapped to the category with this tree path ("/1/5/") or, with includeSubTree, to any category below it.</summary>
        public CatalogSearchQuery WithCategoryTreePath(string treePath, bool? featuredOnly, bool includeSubTree = false)
        {
            CategoryTreePath = treePath;
            CategoryFeaturedOnly = featuredOnly;
            CategoryIncludeSubTree = includeSubTree;
            return this;
        }
    }

    public class CatalogSearchResult
    {
        private readonly Func<Task<IEnumerable<Product>>> _hitsFactory;
        private IEnumerable<Product> _hits;

        public CatalogSearchResult(CatalogSearchQuery query, int totalHitsCount, Func<Task<IEnumerable<Product>>> hitsFactory)
        {
            Query = query;
            TotalHitsCount = totalHitsCount;
            _hitsFactory = hitsFactory;
        }

        public CatalogSearchQuery Query { get; }

        public int TotalHitsCount { get; }

        /// <summary>The products of the query's slice (empty when the query did not build hits).</summary>
        public async Task<IEnumerable<Product>> GetHitsAsync()
            => _hits ??= _hitsFactory == null ? Enumerable.Empty<Product>() : await _hitsFactory();
    }

    public interface ICatalogSearchService
    {
        Task<CatalogSearchResult> SearchAsync(CatalogSearchQuery query);
    }

    public class CatalogSearchService : ICatalogSearchService
    {
        private readonly SmartDbContext _db;

        public CatalogSearchService(SmartDbContext db)
        {
            _db = db;
        }

        public async Task<CatalogSearchResult> SearchAsync(CatalogSearchQuery query)
        {
            ArgumentNullException.ThrowIfNull(query);

            var q = _db.Products.AsNoTracking().Where(x => !x.Deleted);

            if (query.PublishedOnly == true)
                q = q.Where(x => x.Published);

            if (query.VisibleOnlyFor && !query.VisibleFor.IsAdmin())
                q = q.Where(x => !x.SubjectToAcl);

            if (query.Visibility is ProductVisibility visibility)
                q = q.Where(x => x.Visibility <= visibility);

            if (query.StoreId > 0)
            {
                var storeId = query.StoreId;
                q = q.Where(x => !x.LimitedToStores
                    || _db.Set<StoreMapping>().Any(m => m.EntityName == nameof(Product) && m.EntityId == x.Id && m.StoreId == storeId));
            }

            if (!string.IsNullOrWhiteSpace(query.Term))
            {
                var pattern = "%" + query.Term.Trim() + "%";
                q = q.Where(x => EF.Functions.Like(x.Name, pattern) || EF.Functions.Like(x.Sku, pattern) || EF.Functions.Like(x.ShortDescription, pattern));
            }

            if (query.ManufacturerIds?.Length > 0)
            {
                var ids = query.ManufacturerIds;
                var featured = query.ManufacturerFeaturedOnly;
                q = q.Where(x => x.ProductManufacturers.Any(pm => ids.Contains(pm.ManufacturerId) && (featured == null || pm.IsFeaturedProduct == featured.Value)));
            }

            var catFeatured = query.CategoryFeaturedOnly;
            if (query.CategoryIds?.Length > 0)
            {
                var ids = query.CategoryIds;
                q = q.Where(x => x.ProductCategories.Any(pc => ids.Contains(pc.CategoryId) && (catFeatured == null || pc.IsFeaturedProduct == catFeatured.Value)));
            }

            if (!string.IsNullOrEmpty(query.CategoryTreePath))
            {
                var path = query.CategoryTreePath;
                q = query.CategoryIncludeSubTree
                    ? q.Where(x => x.ProductCategories.Any(pc => pc.Category.TreePath.StartsWith(path) && !pc.Category.Deleted && (catFeatured == null || pc.IsFeaturedProduct == catFeatured.Value)))
                    : q.Where(x => x.ProductCategories.Any(pc => pc.Category.TreePath == path && !pc.Category.Deleted && (catFeatured == null || pc.IsFeaturedProduct == catFeatured.Value)));
            }

            var total = await q.CountAsync();

            if (!query.BuildHitsEnabled)
                return new CatalogSearchResult(query, total, null);

            q = query.SortOrder switch
            {
                ProductSortingEnum.NameAsc => q.OrderBy(x => x.Name),
                ProductSortingEnum.NameDesc => q.OrderByDescending(x => x.Name),
                ProductSortingEnum.PriceAsc => q.OrderBy(x => (double)x.Price),
                ProductSortingEnum.PriceDesc => q.OrderByDescending(x => (double)x.Price),
                ProductSortingEnum.CreatedOn => q.OrderByDescending(x => x.CreatedOnUtc).ThenByDescending(x => x.Id),
                ProductSortingEnum.CreatedOnAsc => q.OrderBy(x => x.CreatedOnUtc).ThenBy(x => x.Id),
                _ => q.OrderBy(x => x.DisplayOrder).ThenBy(x => x.Name)
            };

            if (query.Skip > 0)
                q = q.Skip(query.Skip);
            if (query.Take < int.MaxValue)
                q = q.Take(query.Take);

            var sliced = q;
            return new CatalogSearchResult(query, total, async () => await sliced.ToListAsync());
        }
    }
}
