/*
 * Defines the story entity: a named page or block with its layout and slot data, cached HTML and
 * CSS, blog and slider fields, SEO metadata, a publish window and store and ACL flags. Two helpers
 * turn the free-text WidgetZones and Targets columns into clean string sequences for callers that
 * place or match the story.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Smartstore;
using Smartstore.Core.Localization;
using Smartstore.Core.Security;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Domain;

namespace QUALARA.EasyCreator.Domain
{
    [Table("QualaraEasyCreator_Story")]
    [LocalizedEntity(nameof(IsPublished))]
    public class EasyStory : EntityWithAttributes, ILocalizedEntity, INamedEntity, IStoreRestricted, IAclRestricted, ISlugSupported, IDisplayedEntity
    {
        public StoryType StoryType { get; set; }

        /// <summary>
        /// Falls back to SystemName when Title is null or empty, so a story titled "" shows as its
        /// SystemName.
        /// </summary>
        public string GetDisplayName()
        {
            return Title.NullEmpty() ?? SystemName;
        }

        /// <summary>
        /// Lists the properties GetDisplayName reads, in fallback order.
        /// </summary>
        public string[] GetDisplayNameMemberNames()
        {
            return new[] { nameof(Title), nameof(SystemName) };
        }

        /// <summary>
        /// Required, so every story has a fallback display name even without a Title.
        /// </summary>
        [Required, StringLength(255)]
        public string SystemName { get; set; }

        [StringLength(255)]
        [LocalizedProperty]
        public string Title { get; set; }

        /// <summary>
        /// Comma separated list of widget zones e.g. "footer_block".
        /// </summary>
        [StringLength(1000)]
        public string WidgetZones { get; set; }

        /// <summary>
        /// Newline- or comma-separated list of URL patterns.
        /// </summary>
        [StringLength(2000)]
        public string Targets { get; set; }

        public int Priority { get; set; }

        [MaxLength]
        public string HtmlCache { get; set; }

        [MaxLength]
        public string CssCache { get; set; }

        [StringLength(100)]
        public string TemplateKey { get; set; }

        [MaxLength]
        public string SlotValuesJson { get; set; }

        [MaxLength]
        public string LayoutJson { get; set; }

        public bool ParallaxScrolling { get; set; }

        public bool ParallaxPlus { get; set; }

        public bool FullWidth { get; set; }

        [StringLength(2000)]
        [LocalizedProperty]
        public string Excerpt { get; set; }

        public int? FeaturedMediaFileId { get; set; }

        public int? AuthorCustomerId { get; set; }

        public DateTime? BlogPublishedOnUtc { get; set; }

        [StringLength(4000)]
        public string Tags { get; set; }

        /// <summary>
        /// Slider configuration as a JSON object.
        /// </summary>
        [MaxLength]
        public string SliderConfigJson { get; set; }

        [StringLength(50)]
        public string HtmlId { get; set; }

        [StringLength(255)]
        public string BodyCssClass { get; set; }

        public bool IncludeInSitemap { get; set; }

        public bool RenderAsWidget { get; set; }

        [StringLength(400)]
        [LocalizedProperty]
        public string MetaTitle { get; set; }

        [StringLength(4000)]
        [LocalizedProperty]
        public string MetaDescription { get; set; }

        [StringLength(400)]
        [LocalizedProperty]
        public string MetaKeywords { get; set; }

        /// <summary>
        /// New instances start published unless the caller sets otherwise.
        /// </summary>
        public bool IsPublished { get; set; } = true;

        public DateTime? PublishFromUtc { get; set; }

        public DateTime? PublishUntilUtc { get; set; }

        /// <summary>
        /// Backs IStoreRestricted.
        /// </summary>
        public bool LimitedToStores { get; set; }

        /// <summary>
        /// Backs IAclRestricted.
        /// </summary>
        public bool SubjectToAcl { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }

        /// <summary>
        /// Returns an empty sequence for null or whitespace, otherwise splits on commas only and
        /// drops blank pieces; " footer_block , ,home " yields "footer_block" and "home".
        /// </summary>
        public IEnumerable<string> GetWidgetZones()
        {
            if (string.IsNullOrWhiteSpace(WidgetZones))
            {
                return Array.Empty<string>();
            }

            // Trim and Split run at once; the Select and Where run lazily over the resulting
            // array, so later edits to WidgetZones don't change a sequence already returned.
            return WidgetZones.Trim()
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0);
        }

        public IEnumerable<string> GetTargetPatterns()
        {
            if (string.IsNullOrWhiteSpace(Targets))
            {
                return Array.Empty<string>();
            }

            // With TrimEntries, entries that are empty after trimming are also removed, so the
            // empty gap between '\r' and '\n' and whitespace-only lines disappear.
            return Targets.Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
