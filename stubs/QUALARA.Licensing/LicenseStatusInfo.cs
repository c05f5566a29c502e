// Replacement of the maker's licensing client (QUALARA.Licensing): the licence status shown on the configure page.
namespace QUALARA.Licensing
{
    public class LicenseStatusInfo
    {
        // "Active", "Expired", "NotActivated" or "Killed".
        public string State { get; set; }
        public bool IsOperational { get; set; }
        public string LicenseKeyMasked { get; set; }
        public DateTime? ValidUntilUtc { get; set; }
        public DateTime? LastSuccessfulPingUtc { get; set; }
        public string Message { get; set; }
    }
}
