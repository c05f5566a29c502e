using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Services
{
    /// <summary>
    /// CRUD for EasyStories and their page slugs.
    /// </summary>
    public interface IEasyStoryService
    {
        /// <summary>
        /// Story lookups, listing and CRUD; listing hides unpublished stories unless asked.
        /// </summary>
        Task<EasyStory> GetByIdAsync(int id, CancellationToken ct = default);
        Task<EasyStory> GetBySystemNameAsync(string systemName, CancellationToken ct = default);
        Task<IList<EasyStory>> ListAsync(string filter = null, bool includeUnpublished = false, CancellationToken ct = default);
        /// <summary>
        /// Returns the new story's id.
        /// </summary>
        Task<int> CreateAsync(EasyStory story, CancellationToken ct = default);
        Task UpdateAsync(EasyStory story, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);

        /// <summary>
        /// Read the page slug saved for a given storyId.
        /// </summary>
        Task<string> GetPageSlugAsync(int storyId, CancellationToken ct = default);

        /// <summary>
        /// Save the page slug for <paramref name="story"/>.
        /// </summary>
        Task SavePageSlugAsync(EasyStory story, string seName, CancellationToken ct = default);

        /// <summary>
        /// Freeform-canvas save. Writes raw HTML + CSS for the given story.
        /// </summary>
        Task SaveCanvasAsync(int storyId, string rawHtml, string rawCss, CancellationToken ct = default);

        /// <summary>
        /// Persist the slot values of a template-based layout, per viewport.
        /// </summary>
        Task SaveSlotsAsync(
            int storyId,
            string templateKey,
            IDictionary<string, IDictionary<string, string>> valuesByViewport,
            CancellationToken ct = default);

        /// <summary>
        /// Compose a preview of a template-based layout with the supplied values.
        /// </summary>
        Task<(string Html, string Css)> ComposePreviewAsync(
            string templateKey,
            IDictionary<string, IDictionary<string, string>> effectiveByViewport,
            CancellationToken ct = default);

        /// <summary>
        /// Save a layout document on the story together with its composed HTML/CSS.
        /// </summary>
        /// <param name="storyId">EasyStory id to update.</param>
        /// <param name="doc">Layout document.</param>
        /// <param name="parallaxScrolling">Parallax scrolling flag.</param>
        /// <param name="parallaxPlus">Parallax-plus flag.</param>
        /// <param name="localizedHtml">
        /// Optional per-language HTML keyed as
        /// <c>element id → { language seo-code → HTML }</c>.
        /// </param>
        /// <param name="blogTags">Optional blog tags stored with the story.</param>
        Task SaveLayoutAsync(
            int storyId,
            LayoutDocument doc,
            bool parallaxScrolling,
            bool parallaxPlus,
            bool fullWidth,
            IDictionary<string, IDictionary<string, string>> localizedHtml = null,
            string blogTags = null,
            CancellationToken ct = default);

        /// <summary>
        /// Compose the HTML/CSS pair for a layout document without
        /// persisting anything.
        /// </summary>
        Task<(string Html, string Css)> ComposeLayoutPreviewAsync(
            LayoutDocument doc,
            bool parallaxScrolling,
            bool parallaxPlus,
            string previewStage = null,
            bool fullWidth = false,
            IDictionary<string, IDictionary<string, string>> localizedHtml = null,
            CancellationToken ct = default);

        /// <summary>
        /// Build the per-element, per-language HTML map of a story from stored data.
        /// </summary>
        Task<IDictionary<string, IDictionary<string, string>>> BuildBakeMapFromStoreAsync(int storyId, CancellationToken ct = default);

        /// <summary>
        /// Recompose and store the HTML/CSS of a story.
        /// </summary>
        Task RebakeStoryAsync(int storyId, CancellationToken ct = default);
    }
}
