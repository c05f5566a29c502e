// Stand-in for the host platform (Smartstore): the topic (CMS page) entity.
using System.ComponentModel.DataAnnotations;
using Smartstore.Core.Localization;
using Smartstore.Core.Security;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Domain;

namespace Smartstore.Core.Content.Topics
{
    /// <summary>
    /// This stub carries fewer properties than the real Smartstore Topic, for example no meta or
    /// widget fields.
    /// </summary>
    public class Topic : BaseEntity, ILocalizedEntity, ISlugSupported, IAclRestricted, IStoreRestricted
    {
        [StringLength(400)]
        public string SystemName { get; set; }

        [StringLength(400)]
        [LocalizedProperty]
        public string Title { get; set; }

        [LocalizedProperty]
        public string Body { get; set; }

        public bool IsPublished { get; set; } = true;

        public bool IncludeInSitemap { get; set; }

        public int Priority { get; set; }

        public bool LimitedToStores { get; set; }

        public bool SubjectToAcl { get; set; }
    }
}
