using QUALARA.EasyCreator.Services;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Data.Hooks;
using System.Threading;
using System.Threading.Tasks;

namespace QUALARA.EasyCreator.Hooks
{
    /// <summary>
    /// Queues a rebake of a panel's cache whenever its localized "Html" value is
    /// inserted, updated or deleted. Only the panel Id is needed, so the panel itself
    /// is not fetched.
    /// </summary>
    [Important]
    internal class EasyPanelRebakeHook : AsyncDbSaveHook<LocalizedProperty>
    {
        private readonly IStoryRebakeQueue _queue;

        public EasyPanelRebakeHook(IStoryRebakeQueue queue)
        {
            _queue = queue;
        }

        protected override Task<HookResult> OnInsertedAsync(LocalizedProperty entity, IHookedEntity entry, CancellationToken cancelToken)
            => Enqueue(entity);

        protected override Task<HookResult> OnUpdatedAsync(LocalizedProperty entity, IHookedEntity entry, CancellationToken cancelToken)
            => Enqueue(entity);

        protected override Task<HookResult> OnDeletedAsync(LocalizedProperty entity, IHookedEntity entry, CancellationToken cancelToken)
            => Enqueue(entity);

        /// <summary>
        /// Runs for every LocalizedProperty saved anywhere in the shop, so the filter must stay
        /// cheap and only pass through the "EasyPanel"/"Html" pair, compared case-sensitively.
        /// </summary>
        private Task<HookResult> Enqueue(LocalizedProperty e)
        {
            if (e != null
                && string.Equals(e.LocaleKeyGroup, "EasyPanel", System.StringComparison.Ordinal)
                && string.Equals(e.LocaleKey, "Html", System.StringComparison.Ordinal))
            {
                // EntityId is the panel Id; an insert, update and delete of the same value can
                // each enqueue it.
                _queue.EnqueuePanel(e.EntityId);
            }

            // Always returns Ok, including for unrelated properties, so the hook never blocks or
            // alters the save.
            return Task.FromResult(HookResult.Ok);
        }
    }
}
