using System.Collections.Concurrent;
using QUALARA.EasyCreator.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace QUALARA.EasyCreator.Services
{
    /// <summary>
    /// Queues HtmlCache/CssCache rebakes so bulk panel saves, and bulk
    /// media renames don't fan out into one full-story rebake per request.
    /// Enqueued panel IDs and story IDs are deduped in memory and drained
    /// every 3 s into one rebake per affected story.
    /// </summary>
    public class StoryRebakeQueue : IStoryRebakeQueue, IDisposable
    {
        private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(3);

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ConcurrentDictionary<int, byte> _panelIds = new();
        private readonly ConcurrentDictionary<int, byte> _storyIds = new();
        private readonly System.Threading.Timer _timer;
        private int _flushing;

        public StoryRebakeQueue(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
            _timer = new System.Threading.Timer(
                _ => _ = FlushAsync(),
                null,
                dueTime: FlushInterval,
                period: FlushInterval);
        }

        public void EnqueuePanel(int panelId)
        {
            // Dictionaries are used as concurrent sets; repeated enqueues of one id collapse to
            // one entry.
            if (panelId > 0) _panelIds[panelId] = 1;
        }

        public void EnqueueStory(int storyId)
        {
            if (storyId > 0) _storyIds[storyId] = 1;
        }

        private async Task FlushAsync()
        {
            // Overlapping ticks are skipped, leaving queued ids for the next tick.
            if (Interlocked.Exchange(ref _flushing, 1) == 1) return;
            try
            {
                if (_panelIds.IsEmpty && _storyIds.IsEmpty) return;

                // Snapshot + remove atomically so requests arriving mid-flush
                // land in the next batch instead of being lost.
                var panelIds = _panelIds.Keys.ToList();
                foreach (var id in panelIds) _panelIds.TryRemove(id, out _);

                var storyIds = new HashSet<int>(_storyIds.Keys);
                foreach (var id in storyIds.ToList()) _storyIds.TryRemove(id, out _);

                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Smartstore.Core.Data.SmartDbContext>();

                if (panelIds.Count > 0)
                {
                    // Panel ids are mapped to their owning stories so each story is rebaked once,
                    // however many of its panels changed.
                    var fromPanels = await db.QualaraEasyCreatorPanels()
                        .AsNoTracking()
                        .Where(p => panelIds.Contains(p.Id))
                        .Select(p => p.StoryId)
                        .Distinct()
                        .ToListAsync();
                    foreach (var sid in fromPanels) storyIds.Add(sid);
                }

                if (storyIds.Count == 0) return;

                var svc = scope.ServiceProvider.GetRequiredService<IEasyStoryService>();
                foreach (var storyId in storyIds)
                {
                    // One failing story does not stop the rest of the batch.
                    try { await svc.RebakeStoryAsync(storyId); } catch { }
                }
            }
            catch
            {
                // Rebake is best-effort — next save will re-queue anyway.
            }
            finally
            {
                Interlocked.Exchange(ref _flushing, 0);
            }
        }

        public void Dispose()
        {
            // Stop the timer before the capped 2 s final flush so they do not overlap.
            _timer?.Dispose();
            // Best-effort final flush so a shutdown doesn't leave caches stale.
            try { FlushAsync().Wait(TimeSpan.FromSeconds(2)); }
            catch { }
        }
    }
}
