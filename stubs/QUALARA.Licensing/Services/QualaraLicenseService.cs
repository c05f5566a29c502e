// Replacement of the maker's licensing client (QUALARA.Licensing): the licence gate, operational only for a stored, unexpired, unkilled activation.
using System.Collections.Concurrent;
using QUALARA.Licensing.Storage;

namespace QUALARA.Licensing.Services
{
    public class QualaraLicenseService : IQualaraLicenseService
    {
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(1);
        private static readonly ConcurrentDictionary<string, (bool Operational, DateTime ExpiresUtc)> Cache = new(StringComparer.OrdinalIgnoreCase);

        private readonly QualaraLicenseOptions _options;
        private readonly ILicenseStateStore _store;
        private readonly ActivationClient _activation;
        private readonly QualaraLicenseClient _client;
        private readonly Func<string> _siteUrlProvider;
        private readonly LicenseHeartbeat _heartbeat;

        public QualaraLicenseService(
            QualaraLicenseOptions options,
            ILicenseStateStore store,
            ActivationClient activation,
            QualaraLicenseClient client,
            Func<string> siteUrlProvider,
            LicenseHeartbeat heartbeat)
        {
            _options = options;
            _store = store;
            _activation = activation;
            _client = client;
            _siteUrlProvider = siteUrlProvider;
            _heartbeat = heartbeat;
        }

        private string CacheKey => _options?.ModuleName ?? _client?.ModuleName ?? string.Empty;

        public bool IsOperational()
        {
            var key = CacheKey;
            if (Cache.TryGetValue(key, out var hit) && hit.ExpiresUtc > DateTime.UtcNow)
            {
                return hit.Operational;
            }

            bool operational;
            try
            {
                operational = Task.Run(EvaluateAsync).GetAwaiter().GetResult().IsOperational;
            }
            catch
            {
                operational = false;
            }

            Cache[key] = (operational, DateTime.UtcNow + CacheDuration);
            return operational;
        }

        public void InvalidateCache() => Cache.TryRemove(CacheKey, out _);

        public Task<LicenseStatusInfo> GetStatusAsync() => EvaluateAsync();

        // No trial and no grace: only a stored activation (key + code) whose valid-until lies ahead and that is not killed.
        private async Task<LicenseStatusInfo> EvaluateAsync()
        {
            var licenseKey = await _store.ReadLicenseKeyAsync();
            var code = await _store.ReadActivationCodeAsync();
            var validUntil = await _store.ReadValidUntilUtcAsync();
            var kill = await _store.ReadPersistentKillAsync();
            var lastPing = await _store.ReadLastSuccessfulPingUtcAsync();

            var info = new LicenseStatusInfo
            {
                LicenseKeyMasked = Mask(licenseKey),
                ValidUntilUtc = validUntil,
                LastSuccessfulPingUtc = lastPing
            };

            if (kill.Killed)
            {
                info.State = "Killed";
                info.Message = "The licence was revoked: " + (kill.Reason ?? "remote kill");
            }
            else if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(code))
            {
                info.State = "NotActivated";
                info.Message = "No licence is activated.";
            }
            else if (validUntil == null || validUntil.Value.ToUniversalTime() <= DateTime.UtcNow)
            {
                info.State = "Expired";
                info.Message = "The licence has expired.";
            }
            else
            {
                info.State = "Active";
                info.IsOperational = true;
                info.Message = $"Licence active until {validUntil.Value:yyyy-MM-dd}.";
            }
            return info;
        }

        public async Task<LicenseActivationResult> ActivateAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return LicenseActivationResult.Fail("No licence key given.");
            }

            licenseKey = licenseKey.Trim();
            var response = await _activation.ActivateAsync(licenseKey, _siteUrlProvider?.Invoke() ?? string.Empty);
            if (!response.Success)
            {
                return LicenseActivationResult.Fail(response.Error);
            }

            // A verified fresh activation from the server supersedes an earlier remote kill.
            await _store.WriteActivationAsync(licenseKey, response.ActivationCode, response.ValidFromUtc, response.ValidUntilUtc);
            await _store.ClearPersistentKillAsync();
            await _store.WriteAutoActivationSuppressedAsync(false);
            InvalidateCache();

            return new LicenseActivationResult { Success = true, ValidUntilUtc = response.ValidUntilUtc };
        }

        public async Task RemoveLicenseAsync()
        {
            await _store.ClearActivationAsync();
            await _store.WriteAutoActivationSuppressedAsync(true);
            InvalidateCache();
        }

        public async Task TriggerHeartbeatAsync()
        {
            try
            {
                var licenseKey = await _store.ReadLicenseKeyAsync();
                var code = await _store.ReadActivationCodeAsync();
                if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(code))
                {
                    return;
                }

                var result = await _heartbeat.SendAsync(licenseKey, code, _siteUrlProvider?.Invoke() ?? string.Empty);
                switch (result.Outcome)
                {
                    case HeartbeatOutcome.Kill:
                        await _store.WritePersistentKillAsync(result.Message, DateTime.UtcNow);
                        InvalidateCache();
                        break;
                    case HeartbeatOutcome.Ok:
                        await _store.WriteLastSuccessfulPingUtcAsync(DateTime.UtcNow);
                        break;
                }
            }
            catch
            {
            }
        }

        private static string Mask(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            return key.Length <= 4 ? new string('*', key.Length) : new string('*', key.Length - 4) + key[^4..];
        }
    }
}
