/*
 * Resolves menu links that use the page schema to stories whose StoryType is Page.
 * GetBuilderMetadata offers the schema, icon and resource key to the link builder. TranslateAsync
 * answers only that schema and returns null for any other. For its own schema, it reads Target as
 * a positive story id first and otherwise as a SystemName. It then turns the untracked story into
 * an entity summary and a link status. The storeId and languageId arguments are not read.
 */
using QUALARA.EasyCreator.Domain;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Core.Content.Menus;

namespace QUALARA.EasyCreator.Services
{
    /// <summary>
    /// Link-picker/translator für EasyCreator-Pages (Story mit StoryType == Page).
    /// Eingabe im Menü: { Schema = "crseasycreator-page", Target = &lt;StoryId oder SystemName&gt;, SubType = null }.
    /// Ausgabe: EntitySummary ist null wenn die Page nicht (mehr) existiert.
    /// </summary>
	    public class EasyCreatorPageLinkProvider : ILinkProvider
	    {
	        /// <summary>
	        /// Matched without regard to case in TranslateAsync, so "CrsEasyCreator-Page" is
	        /// handled too.
	        /// </summary>
	        public const string SchemaEasyCreatorPage = "crseasycreator-page";

        private readonly SmartDbContext _db;

        public EasyCreatorPageLinkProvider(SmartDbContext db)
        {
            _db = db;
        }

        public int Order => 100;

	        public IEnumerable<LinkBuilderMetadata> GetBuilderMetadata()
	        {
	            return new[]
	            {
	                new LinkBuilderMetadata
	                {
	                    Schema = SchemaEasyCreatorPage,
	                    Icon = "far fa-file-alt",
	                    ResKey = "Plugins.QUALARA.EasyCreator.Link.EasyCreatorPage"
	                }
	            };
	        }

        public async Task<LinkTranslationResult> TranslateAsync(LinkExpression expression, int storeId, int languageId)
        {
            if (!string.Equals(expression.Schema, SchemaEasyCreatorPage, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

	            EasyStory page = null;
            // Target "42" looks up Id 42, while "0" or "-5" parse but fail the positive test and
            // are matched as a SystemName instead. A null or blank Target leaves page null.
            if (int.TryParse(expression.Target, out var storyId) && storyId > 0)
            {
                page = await _db.QualaraEasyCreatorStories()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Id == storyId && s.StoryType == StoryType.Page);
            }
            else if (!string.IsNullOrWhiteSpace(expression.Target))
            {
                page = await _db.QualaraEasyCreatorStories()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.SystemName == expression.Target && s.StoryType == StoryType.Page);
            }

            LinkTranslatorEntitySummary summary = null;
            if (page != null)
            {
                // Marks Title as the summary's localizable property.
                var localized = new[] { nameof(EasyStory.Title) };
	                summary = new LinkTranslatorEntitySummary
	                {
	                    Id = page.Id,
	                    Name = page.SystemName,
	                    Title = page.Title,
	                    Published = page.IsPublished,
	                    SubjectToAcl = page.SubjectToAcl,
	                    LimitedToStores = page.LimitedToStores,
	                    LocalizedPropertyNames = localized
	                };
	            }

	            // A result is returned even when nothing was found. For example, a missing page
	            // gives EntitySummary null and NotFound, an unpublished one gives Hidden, and a
	            // published one gives Ok.
	            return new LinkTranslationResult
	            {
	                EntitySummary = summary,
	                EntityName = "EasyStory",
	                EntityType = typeof(EasyStory),
	                Status = summary == null ? LinkStatus.NotFound : (summary.Published ? LinkStatus.Ok : LinkStatus.Hidden)
	            };
	        }
	    }
}
