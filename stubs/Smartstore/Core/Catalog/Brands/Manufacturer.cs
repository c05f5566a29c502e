// Stand-in for the host platform (Smartstore): the manufacturer (brand) entity.
using System.ComponentModel.DataAnnotations;
using Smartstore.Core.Localization;
using Smartstore.Core.Security;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Domain;

namespace Smartstore.Core.Catalog.Brands
{
    public class Manufacturer : EntityWithAttributes, ILocalizedEntity, ISlugSupported, IAclRestricted, IStoreRestricted
    {
        [Required, StringLength(400)]
        [LocalizedProperty]
        public string Name { get; set; }

        [LocalizedProperty]
        public string Description { get; set; }

        /// <summary>The brand logo (a MediaFile id).</summary>
        public int? MediaFileId { get; set; }

        public bool Published { get; set; }

        public bool Deleted { get; set; }

        public int DisplayOrder { get; set; }

        public bool LimitedToStores { get; set; }

        public bool SubjectToAcl { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }
    }
}
