namespace QUALARA.EasyCreator.Services
{
    /// <summary>
    /// User-controlled feature toggles.
    /// </summary>
    public interface IEasyCreatorFeatures
    {
        /// <summary>Master switch for the plugin.</summary>
        bool PluginActive { get; }
        /// <summary>
        /// Story widgets render empty while this is off.
        /// </summary>
        bool StoriesActive { get; }
        bool MediaManagerActive { get; }
        bool BlogActive { get; }
        bool SocialPostingActive { get; }
    }
}
