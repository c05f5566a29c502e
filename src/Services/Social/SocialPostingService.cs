/*
 * Posts due blog stories to every enabled social channel account and records each outcome in a per
 * story and account log row. RunAsync loads the enabled accounts and groups them by store. For
 * each store it picks the published stories whose shifted publish date lies between the activation
 * date and today. It then calls PostOneAsync for each story and account pair that has no final log
 * entry. PostOneAsync resolves the provider, composes and sends the request, writes the result
 * into the log, and saves it at once. RunAsync returns the number of successful posts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Data;
using Smartstore.Core.Stores;

namespace QUALARA.EasyCreator.Services.Social;

/// <summary>
/// Sends due social posts across all stores. A failure on one channel account is recorded
/// and does not stop the rest.
/// </summary>
public partial class SocialPostingService : ISocialPostingService
{
    /// <summary>
    /// Only Failed records are held back by this limit, and only Success and Failed outcomes raise
    /// Attempts, so Skipped records keep being retried.
    /// </summary>
    private const int MaxAttempts = 5; // after this the record is no longer retried
    private readonly SmartDbContext _db;
    private readonly ISocialPostComposer _composer;
    private readonly IEnumerable<ISocialChannelProvider> _providers;
    private readonly IEasyCreatorFeatures _features;
    private readonly ILogger<SocialPostingService> _logger;
    private readonly EasyCreatorSettings _settings;

    public SocialPostingService(
        SmartDbContext db,
        ISocialPostComposer composer,
        IEnumerable<ISocialChannelProvider> providers,
        EasyCreatorSettings settings,
        IEasyCreatorFeatures features,
        ILogger<SocialPostingService> logger)
    {
        _db = db;
        _composer = composer;
        _providers = providers;
        _settings = settings;
        _features = features;
        _logger = logger;
    }

    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        // Returns before any database query when the feature is off.
        if (!_features.SocialPostingActive)
        {
            return 0;
        }

        var accounts = await _db.QualaraEasyCreatorSocialAccounts()
            .Where(a => a.Enabled)
            .ToListAsync(ct);

        if (accounts.Count == 0)
        {
            return 0;
        }

        // Keys are compared case-insensitively, so "X" and "x" count as one provider, and the
        // first registered provider wins for a duplicate key.
        var providerMap = _providers
            .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // The date the story publishes on: the blog publish date (or creation date for older
        // stories), shifted by the configured offset.
        var today = DateTime.UtcNow.Date;
        // Without an activation date, only stories whose shifted date is exactly today qualify, so
        // older stories are not posted in bulk.
        var activated = _settings.SocialPostingActivatedOnUtc?.Date ?? today;
        // A negative offset is clamped to zero.
        var offset = Math.Max(0, _settings.SocialPostingOffsetDays);
        var now = DateTime.UtcNow;

        var sent = 0;

        foreach (var storeAccounts in accounts.GroupBy(a => a.StoreId))
        {
            var query = _db.QualaraEasyCreatorStories()
                .AsNoTracking()
                .Where(s => s.StoryType == StoryType.Blog && s.IsPublished)
                .Where(s => s.PublishFromUtc == null || s.PublishFromUtc <= now)
                .Where(s => s.PublishUntilUtc == null || s.PublishUntilUtc >= now);

            // Store id 0 applies no store filter, so those accounts see candidates from every
            // store.
            if (storeAccounts.Key != 0)
            {
                query = query.ApplyStoreFilter(storeAccounts.Key);
            }

            var candidates = await query.ToListAsync(ct);

            var due = candidates
                .Where(s =>
                {
                    // Example: a story published three days ago with offset 2 has a publishDate of
                    // yesterday, so it is due if activated is yesterday or earlier.
                    var publishDate = (s.BlogPublishedOnUtc ?? s.CreatedOnUtc).Date.AddDays(offset);
                    return publishDate <= today && publishDate >= activated;
                })
                .ToList();

            if (due.Count == 0)
            {
                continue;
            }

            var storyIds = due.Select(s => s.Id).ToList();
            var accountIds = storeAccounts.Select(a => a.Id).ToList();

            // A single query loads the existing logs for all due pairs of this store; they are
            // tracked, so PostOneAsync can change them in place.
            var logs = await _db.QualaraEasyCreatorSocialPosts()
                .Where(l => storyIds.Contains(l.StoryId) && accountIds.Contains(l.ChannelAccountId))
                .ToListAsync(ct);

            // A pair is expected to have at most one log, because a duplicate pair makes
            // ToDictionary throw.
            var logByPair = logs.ToDictionary(l => (l.StoryId, l.ChannelAccountId));

            foreach (var story in due)
            {
                foreach (var account in storeAccounts)
                {
                    // Cancellation is checked before each pair, and pairs already handled stay
                    // saved when the method returns early.
                    if (ct.IsCancellationRequested)
                    {
                        return sent;
                    }

                    logByPair.TryGetValue((story.Id, account.Id), out var log);

                    // Posted pairs are final, while Skipped pairs and Failed pairs below
                    // MaxAttempts are attempted again.
                    if (log != null && (log.Status == SocialPostStatus.Posted
                        || (log.Status == SocialPostStatus.Failed && log.Attempts >= MaxAttempts)))
                    {
                        continue;
                    }

                    var ok = await PostOneAsync(story, account, log, providerMap, ct);
                    if (ok)
                    {
                        ++sent;
                    }
                }
            }
        }

        if (sent > 0)
        {
            _logger.LogInformation("QUALARA.EasyCreator: social posting sent {Count} post(s).", sent);
        }

        return sent;
    }

    private async Task<bool> PostOneAsync(
        EasyStory story,
        SocialChannelAccount account,
        SocialPostLog log,
        IReadOnlyDictionary<string, ISocialChannelProvider> providerMap,
        CancellationToken ct)
    {
        // This is captured before log is replaced so that only new rows are added to the set.
        var newRow = log == null;
        if (log == null)
        {
            log = new SocialPostLog
            {
                StoryId = story.Id,
                ChannelAccountId = account.Id,
                CreatedOnUtc = DateTime.UtcNow
            };
        }

        SocialPostResult result;

        // A null provider key becomes the empty string; an unmatched key is recorded as a failure
        // and counts toward Attempts.
        if (!providerMap.TryGetValue(account.Provider ?? string.Empty, out var provider))
        {
            result = SocialPostResult.Fail($"Unbekannter Provider '{account.Provider}'.");
        }
        else
        {
            try
            {
                var request = await _composer.BuildAsync(story, account, ct);
                result = await provider.PostAsync(request, account, ct);
            }
            catch (Exception ex)
            {
                // Exceptions from the composer or the provider become a recorded failure instead
                // of stopping the run.
                result = SocialPostResult.Fail(ex.Message);
            }
        }

        log.UpdatedOnUtc = DateTime.UtcNow;
        // Error always reflects the latest attempt only.
        log.Error = result.Error;

        if (result.Success)
        {
            log.Status = SocialPostStatus.Posted;
            log.PostedOnUtc = DateTime.UtcNow;
            log.ExternalId = result.ExternalId;
            log.ExternalUrl = result.ExternalUrl;
            log.Attempts += 1;
        }
        else if (result.Skipped)
        {
            // Skipped does not raise Attempts.
            log.Status = SocialPostStatus.Skipped;
        }
        else
        {
            log.Status = SocialPostStatus.Failed;
            log.Attempts += 1;
        }

        if (newRow)
        {
            _db.QualaraEasyCreatorSocialPosts().Add(log);
        }

        // Saving after each pair keeps earlier results if a later pair throws during the save.
        await _db.SaveChangesAsync(ct);
        return result.Success;
    }
}
