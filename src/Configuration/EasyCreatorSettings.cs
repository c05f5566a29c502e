using Smartstore.Core.Configuration;

namespace QUALARA.EasyCreator.Configuration
{
    /// <summary>
    /// Module settings, edited on the Configure page. The feature switches only take effect
    /// together with a valid licence (see EasyCreatorFeatures).
    /// </summary>
    public class EasyCreatorSettings : ISettings
    {
        /// <summary>Master switch for the plugin.</summary>
        public bool PluginEnabled { get; set; } = true;
        public bool FeatureEasyCreator { get; set; } = true;
        public bool FeatureMediaManager { get; set; } = true;
        public bool FeatureBlog { get; set; } = true;

        public bool SocialPostingEnabled { get; set; }
        /// <summary>Stamped once, on the first save with social posting switched on.</summary>
        public DateTime? SocialPostingActivatedOnUtc { get; set; }
        /// <summary>Days after the blog date before a story is posted; a negative value counts as 0.</summary>
        public int SocialPostingOffsetDays { get; set; }
        /// <summary>Fallback message template with the tokens {title}, {teaser}, {url}, {hashtags}.</summary>
        public string SocialPostingDefaultTemplate { get; set; }
        /// <summary>Optional UTM tail appended to posted URLs; {channel} is replaced with the channel name.</summary>
        public string SocialPostingUtm { get; set; }
        /// <summary>Base URL of the upload-post API (photo and text endpoints are appended); blank falls back to the address in UploadPostProvider.</summary>
        public string SocialPostingUploadPostBaseUrl { get; set; } = "https://api.upload-post.com/api";

        public bool SanitizeHtmlContent { get; set; } = true;

        /// <summary>Blank falls back to the build-time value in Module.LicenseOptions.</summary>
        public string LicenseServerUrlOverride { get; set; }
        /// <summary>Blank falls back to the build-time value in Module.LicenseOptions.</summary>
        public string LicensePublicKeyOverride { get; set; }

        public bool EditorShowGrid { get; set; } = true;
        public int EditorGridSize { get; set; } = 10;
    }
}
