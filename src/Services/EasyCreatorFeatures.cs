using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Services.Licensing;
using QUALARA.Licensing;
using Smartstore.Core.Stores;

namespace QUALARA.EasyCreator.Services
{
    /// <inheritdoc />
    public partial class EasyCreatorFeatures : IEasyCreatorFeatures
    {
        private readonly IQualaraLicenseService _license;
        private readonly IBlogFeatureGate _blogGate;
        private readonly EasyCreatorSettings _settings;
        /// <summary>
        /// Null until the first read; then holds the one license result for this instance's
        /// lifetime.
        /// </summary>
        private bool? _operational;

        public EasyCreatorFeatures(EasyCreatorSettings settings, IQualaraLicenseService license, IBlogFeatureGate blogGate)
        {
            _settings = settings;
            _license = license;
            _blogGate = blogGate;
        }

        /// <summary>
        /// Resolved lazily and memoised per instance so the derived probes
        /// (and any page render that reads them) perform at most one license check.
        /// </summary>
        private bool Operational => _operational ??= SafeOperational();

        // Fail closed: an evaluation error reads as "not operational" rather than throwing into a
        // page render / settings bind.
        private bool SafeOperational()
        {
            // A thrown check reads as not operational, and that false is cached for the rest of
            // the scope.
            try { return _license.IsOperational(); } catch { return false; }
        }

        public bool PluginActive => _settings.PluginEnabled && Operational;

        public bool StoriesActive => PluginActive && _settings.FeatureEasyCreator;

        public bool MediaManagerActive => PluginActive && _settings.FeatureMediaManager;

        /// <summary>
        /// Blog needs stories active as well as its own switch, then the blog gate check, which is
        /// short-circuited and runs only when the cheaper checks pass.
        /// </summary>
        public bool BlogActive => StoriesActive && _settings.FeatureBlog && SafeUnlocked();

        public bool SocialPostingActive => PluginActive && _settings.SocialPostingEnabled;

        // SafeUnlocked, like SafeOperational, fails closed — an evaluation error reads as locked
        // rather than throwing into a page render / nav build.
        private bool SafeUnlocked()
        {
            // Not cached, unlike the license result, so every BlogActive read that reaches it
            // queries the gate again.
            try { return _blogGate.IsUnlocked(); } catch { return false; }
        }
    }
}
