namespace QUALARA.EasyCreator.Services.Layout
{
    /// <summary>
    /// Converts a <see cref="LayoutDocument"/> into an [HTML, CSS] pair.
    /// </summary>
    public interface ILayoutComposer
    {
        /// <summary>
        /// Emit HTML + CSS for the given layout document and language.
        /// </summary>
        Task<(string Html, string Css)> ComposeAsync(
            LayoutDocument doc,
            bool parallaxScrolling,
            bool parallaxPlus,
            int languageId,
            CancellationToken ct = default);

        /// <summary>
        /// Variant of <see cref="ComposeAsync(LayoutDocument, bool, bool, int, CancellationToken)"/>
        /// that takes a <paramref name="previewStage"/> for the editor preview.
        /// </summary>
        Task<(string Html, string Css)> ComposeAsync(
            LayoutDocument doc,
            bool parallaxScrolling,
            bool parallaxPlus,
            int languageId,
            string previewStage,
            CancellationToken ct = default);

        /// <summary>
        /// Variant that additionally takes per-element localized HTML, keyed as
        /// element id → { language seo-code → text }, plus a scope and a
        /// full-width flag.
        /// </summary>
        Task<(string Html, string Css)> ComposeAsync(
            LayoutDocument doc,
            bool parallaxScrolling,
            bool parallaxPlus,
            int languageId,
            string previewStage,
            System.Collections.Generic.IDictionary<string, System.Collections.Generic.IDictionary<string, string>> localizedHtml,
            string scope = "",
            bool fullWidth = false,
            CancellationToken ct = default);
    }
}
