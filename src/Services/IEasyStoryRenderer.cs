namespace QUALARA.EasyCreator.Services
{
    /// <summary>
    /// Sanitizes author HTML/CSS and resolves a story's output per language.
    /// </summary>
    public interface IEasyStoryRenderer
    {
        /// <summary>
        /// Sanitize raw author HTML for storefront rendering.
        /// </summary>
        string SanitizeHtml(string rawHtml);

        /// <summary>
        /// Sanitize raw CSS for storefront rendering.
        /// </summary>
        string SanitizeCss(string rawCss);

        /// <summary>
        /// Whether HTML sanitizing is enabled for this process.
        /// </summary>
        bool HtmlSanitizingEnabled { get; }

        /// <summary>
        /// Resolve the HTML + CSS of a story for a language.
        /// </summary>
        Task<(string Html, string Css)> BuildHtmlAsync(int storyId, int languageId, CancellationToken ct = default);
    }
}
