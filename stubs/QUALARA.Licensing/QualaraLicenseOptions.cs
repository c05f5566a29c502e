// Replacement of the maker's licensing client (QUALARA.Licensing): the licence options of a module.
namespace QUALARA.Licensing
{
    public class QualaraLicenseOptions
    {
        public string ModuleName { get; set; }
        public string ModuleVersion { get; set; }
        public int TrialDays { get; set; }
        public int GraceDays { get; set; }
        public string LicenseServerUrl { get; set; }
        public string PublicKey { get; set; }
    }
}
