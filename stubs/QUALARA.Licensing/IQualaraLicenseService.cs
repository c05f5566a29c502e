// Replacement of the maker's licensing client (QUALARA.Licensing): the licence service the module asks.
namespace QUALARA.Licensing
{
    public interface IQualaraLicenseService
    {
        bool IsOperational();
        Task<LicenseStatusInfo> GetStatusAsync();
        Task TriggerHeartbeatAsync();
        Task<LicenseActivationResult> ActivateAsync(string licenseKey);
        Task RemoveLicenseAsync();
        void InvalidateCache();
    }
}
