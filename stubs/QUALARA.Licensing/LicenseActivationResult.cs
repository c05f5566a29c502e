// Replacement of the maker's licensing client (QUALARA.Licensing): the answer of an activation.
namespace QUALARA.Licensing
{
    public class LicenseActivationResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public DateTime? ValidUntilUtc { get; set; }

        public static LicenseActivationResult Fail(string error) => new() { Success = false, Error = error };
    }
}
