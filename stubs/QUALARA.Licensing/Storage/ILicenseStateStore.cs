// Replacement of the maker's licensing client (QUALARA.Licensing): the persistence interface the host module implements.
namespace QUALARA.Licensing.Storage
{
    public interface ILicenseStateStore
    {
        Task<DateTime?> ReadTrialStartUtcAsync(CancellationToken ct = default);
        Task WriteTrialStartUtcAsync(DateTime utc, CancellationToken ct = default);
        Task<string> ReadLicenseKeyAsync(CancellationToken ct = default);
        Task<string> ReadActivationCodeAsync(CancellationToken ct = default);
        Task<DateTime?> ReadValidFromUtcAsync(CancellationToken ct = default);
        Task<DateTime?> ReadValidUntilUtcAsync(CancellationToken ct = default);
        Task WriteActivationAsync(string licenseKey, string activationCode, DateTime validFromUtc, DateTime validUntilUtc, CancellationToken ct = default);
        Task ClearActivationAsync(CancellationToken ct = default);
        Task<DateTime?> ReadGracePeriodStartUtcAsync(CancellationToken ct = default);
        Task WriteGracePeriodStartUtcAsync(DateTime utc, CancellationToken ct = default);
        Task<(bool Killed, string Reason, DateTime? Until)> ReadPersistentKillAsync(CancellationToken ct = default);
        Task WritePersistentKillAsync(string reason, DateTime whenUtc, CancellationToken ct = default);
        Task ClearPersistentKillAsync(CancellationToken ct = default);
        Task<DateTime?> ReadLastSuccessfulPingUtcAsync(CancellationToken ct = default);
        Task WriteLastSuccessfulPingUtcAsync(DateTime utc, CancellationToken ct = default);
        Task<bool> ReadAutoActivationSuppressedAsync(CancellationToken ct = default);
        Task WriteAutoActivationSuppressedAsync(bool suppressed, CancellationToken ct = default);
    }
}
