using QUALARA.EasyCreator.Configuration;
using QUALARA.Licensing;
using Smartstore.Engine.Modularity;

namespace QUALARA.EasyCreator
{
    /// <summary>
    /// The class the host calls to install and uninstall the module and to find its Configure page.
    /// </summary>
    internal class Module : ModuleBase, IConfigurable
    {
        /// <summary>
        /// Build-time licence values. No key, no trial and no grace period are baked in; the
        /// licence server URL and public key come from the settings overrides.
        /// </summary>
        public static QualaraLicenseOptions LicenseOptions { get; } = new()
        {
            ModuleName = "QUALARA.EasyCreator",
            ModuleVersion = "1.0.0",
            TrialDays = 0,
            GraceDays = 0,
            LicenseServerUrl = string.Empty,
            PublicKey = string.Empty,
        };

        public RouteInfo GetConfigurationRoute()
            => new("Configure", "EasyCreatorAdmin", new { area = "Admin" });

        public override async Task InstallAsync(ModuleInstallationContext context)
        {
            await ImportLanguageResourcesAsync();
            await TrySaveSettingsAsync<EasyCreatorSettings>();
            await base.InstallAsync(context);
        }

        public override async Task UninstallAsync()
        {
            await DeleteLanguageResourcesAsync();
            await DeleteSettingsAsync<EasyCreatorSettings>();
            await base.UninstallAsync();
        }
    }
}
