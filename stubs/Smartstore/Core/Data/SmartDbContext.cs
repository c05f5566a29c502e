// Stand-in for the host platform (Smartstore): the shop's EF Core DbContext (SQLite), its model building and save hook dispatch.
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Common;
using Smartstore.Core.Configuration;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Content.Topics;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Data.Hooks;
using Smartstore.Data.Providers;
using Smartstore.Domain;
using Smartstore.Scheduling;

namespace Smartstore.Core.Data
{
    /// <summary>
    /// The shop database. The model holds every non-abstract BaseEntity type of the Smartstore assembly and of the
    /// assemblies added through UseDbFactory(b => b.AddModelAssembly(asm)). Table name = class name unless [Table].
    /// After saving, every AsyncDbSaveHook&lt;T&gt; found in those assemblies is called for the inserted, updated and deleted entities.
    /// </summary>
    public class SmartDbContext : DbContext
    {
        private static readonly ConcurrentDictionary<string, (Type Hook, Type Entity)[]> _hookTypes = new();
        private static readonly GenericAttributesInterceptor _interceptor = new();

        private readonly StandInDbOptionsExtension _ext;
        private bool _inHooks;

        public SmartDbContext(DbContextOptions<SmartDbContext> options)
            : base(options)
        {
            _ext = options.FindExtension<StandInDbOptionsExtension>();
            ChangeTracker.Tracked += OnEntityTracked;
        }

        /// <summary>
        /// Only some of the real SmartDbContext's sets are declared, and sets such as orders are
        /// missing, though Set&lt;T&gt;() still reaches any entity type in the model.
        /// </summary>
        public DbSet<GenericAttribute> GenericAttributes => Set<GenericAttribute>();
        public DbSet<Setting> Settings => Set<Setting>();
        public DbSet<TaskDescriptor> TaskDescriptors => Set<TaskDescriptor>();
        public DbSet<Language> Languages => Set<Language>();
        public DbSet<LocalizedProperty> LocalizedProperties => Set<LocalizedProperty>();
        public DbSet<LocaleStringResource> LocaleStringResources => Set<LocaleStringResource>();
        public DbSet<UrlRecord> UrlRecords => Set<UrlRecord>();
        public DbSet<Store> Stores => Set<Store>();
        public DbSet<Customer> Customers => Set<Customer>();
        public DbSet<Product> Products => Set<Product>();
        public DbSet<Manufacturer> Manufacturers => Set<Manufacturer>();
        public DbSet<Category> Categories => Set<Category>();
        public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
        public DbSet<ProductManufacturer> ProductManufacturers => Set<ProductManufacturer>();
        public DbSet<Topic> Topics => Set<Topic>();
        public DbSet<MediaFile> MediaFiles => Set<MediaFile>();
        public DbSet<MediaFolder> MediaFolders => Set<MediaFolder>();
        public DbSet<MediaTag> MediaTags => Set<MediaTag>();

        /// <summary>The Smartstore assembly plus the model assemblies given through UseDbFactory.</summary>
        public IReadOnlyList<Assembly> ModelAssemblies
            => new[] { typeof(SmartDbContext).Assembly }.Concat(_ext?.ModelAssemblies ?? Array.Empty<Assembly>()).Distinct().ToArray();

        internal string ModelKey => _ext?.ModelKey ?? string.Empty;

        /// <summary>The application (scope) service provider the context was created for, if any.</summary>
        internal IServiceProvider ApplicationServices => _ext?.Services;

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.AddInterceptors(_interceptor);
            optionsBuilder.ReplaceService<IModelCacheKeyFactory, SmartModelCacheKeyFactory>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var type in ModelAssemblies.SelectMany(GetLoadableTypes))
            {
                if (type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && typeof(BaseEntity).IsAssignableFrom(type))
                    modelBuilder.Entity(type);
            }

            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                var clr = entityType.ClrType;
                if (entityType.BaseType == null
                    && typeof(BaseEntity).IsAssignableFrom(clr)
                    && clr.GetCustomAttribute<TableAttribute>() == null)
                {
                    modelBuilder.Entity(clr).ToTable(clr.Name);
                }
            }
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            RemoveRowsOfDeletedEntities();
            var entries = CollectHookedEntries();
            RunHooksAsync(entries, before: true, CancellationToken.None).GetAwaiter().GetResult();
            var result = base.SaveChanges(acceptAllChangesOnSuccess);
            RunHooksAsync(entries, before: false, CancellationToken.None).GetAwaiter().GetResult();
            return result;
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            RemoveRowsOfDeletedEntities();
            var entries = CollectHookedEntries();
            await RunHooksAsync(entries, before: true, cancellationToken);
            var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            await RunHooksAsync(entries, before: false, cancellationToken);
            return result;
        }

        /// <summary>
        /// As the host does: a deleted entity takes its slugs and localized values with it.
        /// </summary>
        private void RemoveRowsOfDeletedEntities()
        {
            var deleted = ChangeTracker.Entries()
                .Where(e => e.State == EntityState.Deleted && e.Entity is BaseEntity && e.Entity is ISlugSupported or ILocalizedEntity)
                .Select(e => (Name: e.Metadata.ClrType.Name, ((BaseEntity)e.Entity).Id))
                .ToList();
            foreach (var (name, id) in deleted)
            {
                UrlRecords.RemoveRange(UrlRecords.Where(x => x.EntityName == name && x.EntityId == id));
                LocalizedProperties.RemoveRange(LocalizedProperties.Where(x => x.LocaleKeyGroup == name && x.EntityId == id));
            }
        }

        private List<HookedEntity> CollectHookedEntries()
        {
            if (_inHooks || ApplicationServices == null || GetHookTypes().Length == 0)
                return null;

            return ChangeTracker.Entries()
                .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                .Select(e => new HookedEntity(e.Entity, e.State, this))
                .ToList();
        }

        private async Task RunHooksAsync(List<HookedEntity> entries, bool before, CancellationToken cancelToken)
        {
            if (entries == null || entries.Count == 0)
                return;

            var hookTypes = GetHookTypes();
            var instances = new Dictionary<Type, IDbSaveHook>();
            var logger = ApplicationServices.GetService<ILogger<SmartDbContext>>();

            _inHooks = true;
            try
            {
                foreach (var entry in entries)
                {
                    foreach (var (hookType, entityType) in hookTypes)
                    {
                        if (!entityType.IsAssignableFrom(entry.EntityType))
                            continue;

                        try
                        {
                            if (!instances.TryGetValue(hookType, out var hook))
                            {
                                hook = (IDbSaveHook)ActivatorUtilities.CreateInstance(ApplicationServices, hookType);
                                instances[hookType] = hook;
                            }

                            if (before)
                                await hook.OnBeforeSaveAsync(entry, cancelToken);
                            else
                                await hook.OnAfterSaveAsync(entry, cancelToken);
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "Save hook {Hook} failed for {Entity}.", hookType.Name, entry.EntityType.Name);
                            if (before)
                                throw;
                        }
                    }
                }
            }
            finally
            {
                _inHooks = false;
            }
        }

        /// <summary>
        /// Only classes deriving from AsyncDbSaveHook&lt;T&gt; are found, and they run in discovery
        /// order, whereas the real Smartstore hook handler also applies hook importance and
        /// ordering attributes.
        /// </summary>
        private (Type Hook, Type Entity)[] GetHookTypes()
        {
            return _hookTypes.GetOrAdd(ModelKey, _ => ModelAssemblies
                .SelectMany(GetLoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(IDbSaveHook).IsAssignableFrom(t))
                .Select(t => (t, FindHookedType(t)))
                .Where(x => x.Item2 != null)
                .ToArray());
        }

        private static Type FindHookedType(Type hookType)
        {
            for (var t = hookType; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AsyncDbSaveHook<>))
                    return t.GetGenericArguments()[0];
            }
            return null;
        }

        internal static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private void OnEntityTracked(object sender, EntityTrackedEventArgs e)
        {
            if (e.Entry.Entity is EntityWithAttributes entity && entity.GenericAttributes.Context == null)
                entity.GenericAttributes.Context = this;
        }

        private sealed class GenericAttributesInterceptor : IMaterializationInterceptor
        {
            public object InitializedInstance(MaterializationInterceptionData materializationData, object entity)
            {
                if (entity is EntityWithAttributes e && e.GenericAttributes.Context == null)
                    e.GenericAttributes.Context = materializationData.Context;
                return entity;
            }
        }

        private sealed class SmartModelCacheKeyFactory : IModelCacheKeyFactory
        {
            public object Create(DbContext context, bool designTime)
                => (context.GetType(), (context as SmartDbContext)?.ModelKey ?? string.Empty, designTime);
        }
    }
}
