// Stand-in for the host platform (Smartstore): the store context and the store-mapping check.
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Domain;

namespace Smartstore.Core.Stores
{
    public interface IStoreContext
    {
        /// <summary>The store whose URL host is the request's host (with several stores), else the first store.</summary>
        Store CurrentStore { get; }

        /// <summary>The current store's id with more than one store, else 0.</summary>
        int CurrentStoreIdIfMultiStoreMode { get; }

        List<Store> GetAllStores();

        bool IsSingleStoreMode();
    }

    public class StoreContext : IStoreContext
    {
        private readonly SmartDbContext _db;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private List<Store> _stores;
        private Store _current;

        public StoreContext(SmartDbContext db, IHttpContextAccessor httpContextAccessor)
        {
            _db = db;
            _httpContextAccessor = httpContextAccessor;
        }

        public List<Store> GetAllStores()
            => _stores ??= _db.Set<Store>().AsNoTracking().OrderBy(x => x.DisplayOrder).ThenBy(x => x.Id).ToList();

        public bool IsSingleStoreMode() => GetAllStores().Count <= 1;

        public Store CurrentStore => _current ??= FindCurrentStore();

        public int CurrentStoreIdIfMultiStoreMode => IsSingleStoreMode() ? 0 : CurrentStore?.Id ?? 0;

        private Store FindCurrentStore()
        {
            var stores = GetAllStores();
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host;
            if (stores.Count > 1 && !string.IsNullOrEmpty(host))
            {
                // Only the host of Store.Url is compared in this stub; Smartstore also matches the
                // request host against the store's Hosts list.
                var match = stores.FirstOrDefault(s =>
                    Uri.TryCreate(s.Url, UriKind.Absolute, out var uri) && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
            return stores.FirstOrDefault();
        }
    }

    public interface IStoreMappingService
    {
        /// <summary>True unless the entity is LimitedToStores and has no StoreMapping row for the store (0 = current store).</summary>
        Task<bool> AuthorizeAsync(BaseEntity entity, int storeId = 0);
    }

    public class StoreMappingService : IStoreMappingService
    {
        private readonly SmartDbContext _db;
        private readonly IStoreContext _storeContext;

        public StoreMappingService(SmartDbContext db, IStoreContext storeContext)
        {
            _db = db;
            _storeContext = storeContext;
        }

        public async Task<bool> AuthorizeAsync(BaseEntity entity, int storeId = 0)
        {
            if (entity is not IStoreRestricted { LimitedToStores: true })
                return true;

            if (storeId <= 0)
                storeId = _storeContext.CurrentStore?.Id ?? 0;

            var entityName = LocalizationExtensions.GetEntityName(entity);
            return await _db.Set<StoreMapping>().AnyAsync(x => x.EntityName == entityName && x.EntityId == entity.Id && x.StoreId == storeId);
        }
    }
}
