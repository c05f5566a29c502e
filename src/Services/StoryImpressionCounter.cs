using System.Collections.Concurrent;
using QUALARA.EasyCreator.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Common;

namespace QUALARA.EasyCreator.Services
{
    /// <summary>
    /// Buffers ShowInPanels-Impressions in memory and flushes them to
    /// GenericAttributes once every <see cref="FlushInterval"/>. Prevents
    /// per-request DB UPDATEs on high-traffic shops.
    /// </summary>
    public class StoryImpressionCounter : IStoryImpressionCounter, IDisposable
    {
        private static readonly string KeyGroup = "EasyStory";

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly System.Threading.Timer _timer;
        private readonly ConcurrentDictionary<(int StoryId, string Key), int> _pending = new();
        private int _flushing;
        private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);

        public StoryImpressionCounter(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
            _timer = new System.Threading.Timer(
                _ => _ = FlushAsync(),
                null,
                dueTime: FlushInterval,
                period: FlushInterval);
        }

        public void Bump(int storyId, string key)
        {
            if (storyId <= 0 || string.IsNullOrEmpty(key)) return;
            // Counts are keyed per story and counter key; invalid ids or empty keys are ignored.
            _pending.AddOrUpdate((storyId, key), 1, (_, n) => n + 1);
        }

        private async Task FlushAsync()
        {
            // A tick that arrives while a previous flush is still running is skipped rather than
            // overlapping it.
            if (Interlocked.Exchange(ref _flushing, 1) == 1) return;
            try
            {
                if (_pending.IsEmpty) return;

                // Snapshot + subtract — so parallel Bumps during the flush
                // aren't lost.
                var snapshot = new List<(int StoryId, string Key, int Delta)>();
                foreach (var kvp in _pending)
                {
                    int delta = kvp.Value;
                    if (delta <= 0) continue;
                    // Subtracting the snapshotted delta, instead of removing the entry, keeps
                    // increments made after the read; the entry stays at zero or above and is
                    // skipped next time.
                    _pending.AddOrUpdate(kvp.Key, 0, (_, cur) => cur - delta);
                    snapshot.Add((kvp.Key.StoryId, kvp.Key.Key, delta));
                }
                if (snapshot.Count == 0) return;

                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Smartstore.Core.Data.SmartDbContext>();

                foreach (var (storyId, key, delta) in snapshot)
                {
                    var existing = await db.GenericAttributes
                        .FirstOrDefaultAsync(a =>
                            a.KeyGroup == KeyGroup
                            && a.Key == key
                            && a.EntityId == storyId
                            && a.StoreId == 0);

                    if (existing == null)
                    {
                        db.GenericAttributes.Add(new GenericAttribute
                        {
                            KeyGroup = KeyGroup,
                            Key = key,
                            EntityId = storyId,
                            StoreId = 0,
                            Value = delta.ToString(),
                        });
                    }
                    else
                    {
                        // An unparsable stored value counts as 0, so the counter restarts from the
                        // delta.
                        int.TryParse(existing.Value, out var current);
                        existing.Value = (current + delta).ToString();
                    }
                }

                // All rows go in one save; if it throws, the snapshotted deltas were already
                // subtracted and are lost.
                await db.SaveChangesAsync();
            }
            catch
            {
                // Counters are non-critical; swallowing keeps the timer alive.
            }
            finally
            {
                Interlocked.Exchange(ref _flushing, 0);
            }
        }

        public void Dispose()
        {
            // The timer is stopped first so no tick races the final flush, and a flush a tick has
            // already started is waited for; each wait is capped at 2 s so shutdown cannot hang.
            _timer?.Dispose();
            SpinWait.SpinUntil(() => Volatile.Read(ref _flushing) == 0, TimeSpan.FromSeconds(2));
            // Best-effort final flush so a shutdown doesn't lose recent
            // impressions sitting in memory.
            try { FlushAsync().Wait(TimeSpan.FromSeconds(2)); }
            catch { }
        }
    }
}
