// Stand-in for the host platform (Smartstore): a localized value of an entity property.
using System.ComponentModel.DataAnnotations;
using Smartstore.Domain;

namespace Smartstore.Core.Localization
{
    [Microsoft.EntityFrameworkCore.Index(nameof(LocaleKeyGroup), nameof(EntityId), nameof(LanguageId))]
    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }

        public int LanguageId { get; set; }

        [Required, StringLength(400)]
        public string LocaleKeyGroup { get; set; }

        [Required, StringLength(400)]
        public string LocaleKey { get; set; }

        [Required]
        public string LocaleValue { get; set; }

        public bool IsHidden { get; set; }
    }
}
