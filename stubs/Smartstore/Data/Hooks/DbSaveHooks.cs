// Stand-in for the host platform (Smartstore): entity save hooks (AsyncDbSaveHook<T>) called around SmartDbContext.SaveChanges.
using Microsoft.EntityFrameworkCore;

namespace Smartstore.Data.Hooks
{
    public enum HookResult
    {
        /// <summary>The hook did nothing for this entity.</summary>
        Void,
        Ok,
        Failed
    }

    /// <summary>An entity entry passed to a hook.</summary>
    public interface IHookedEntity
    {
        object Entity { get; }
        Type EntityType { get; }
        /// <summary>The state the entry had before saving (Added, Modified or Deleted).</summary>
        EntityState InitialState { get; }
        DbContext DbContext { get; }
    }

    public sealed class HookedEntity : IHookedEntity
    {
        public HookedEntity(object entity, EntityState initialState, DbContext dbContext)
        {
            Entity = entity;
            EntityType = entity.GetType();
            InitialState = initialState;
            DbContext = dbContext;
        }

        public object Entity { get; }
        public Type EntityType { get; }
        public EntityState InitialState { get; }
        public DbContext DbContext { get; }
    }

    /// <summary>Marks a hook as important (kept for the host's ordering; the stand-in runs all hooks).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ImportantAttribute : Attribute
    {
    }

    public interface IDbSaveHook
    {
        Type HookedType { get; }
        Task<HookResult> OnBeforeSaveAsync(IHookedEntity entry, CancellationToken cancelToken);
        Task<HookResult> OnAfterSaveAsync(IHookedEntity entry, CancellationToken cancelToken);
    }

    /// <summary>
    /// Base of a save hook for entities of type <typeparamref name="TEntity"/> (or derived). Hook classes are found in the
    /// model assemblies and created through DI by SmartDbContext; override the On*Async members you need.
    /// </summary>
    public abstract class AsyncDbSaveHook<TEntity> : IDbSaveHook where TEntity : class
    {
        public Type HookedType => typeof(TEntity);

        public virtual Task<HookResult> OnBeforeSaveAsync(IHookedEntity entry, CancellationToken cancelToken)
        {
            var entity = (TEntity)entry.Entity;
            return entry.InitialState switch
            {
                EntityState.Added => OnInsertingAsync(entity, entry, cancelToken),
                EntityState.Modified => OnUpdatingAsync(entity, entry, cancelToken),
                EntityState.Deleted => OnDeletingAsync(entity, entry, cancelToken),
                _ => Task.FromResult(HookResult.Void)
            };
        }

        public virtual Task<HookResult> OnAfterSaveAsync(IHookedEntity entry, CancellationToken cancelToken)
        {
            var entity = (TEntity)entry.Entity;
            return entry.InitialState switch
            {
                EntityState.Added => OnInsertedAsync(entity, entry, cancelToken),
                EntityState.Modified => OnUpdatedAsync(entity, entry, cancelToken),
                EntityState.Deleted => OnDeletedAsync(entity, entry, cancelToken),
                _ => Task.FromResult(HookResult.Void)
            };
        }

        protected virtual Task<HookResult> OnInsertingAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken)
            => Task.FromResult(HookResult.Void);

        protected virtual Task<HookResult> OnUpdatingAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken)
            => Task.FromResult(HookResult.Void);

        protected virtual Task<HookResult> OnDeletingAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken)
            => Task.FromResult(HookResult.Void);

        protected virtual Task<HookResult> OnInsertedAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken)
            => Task.FromResult(HookResult.Void);

        protected virtual Task<HookResult> OnUpdatedAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken)
            => Task.FromResult(HookResult.Void);

        protected virtual Task<HookResult> OnDeletedAsync(TEntity entity, IHookedEntity entry, CancellationToken cancelToken)
            => Task.FromResult(HookResult.Void);
    }
}
