// Stand-in for the host platform (Smartstore): a resource text of a language.
using System.ComponentModel.DataAnnotations;
using Smartstore.Domain;

namespace Smartstore.Core.Localization
{
    [Microsoft.EntityFrameworkCore.Index(nameof(LanguageId), nameof(ResourceName))]
    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }

        [Required, StringLength(200)]
        public string ResourceName { get; set; }

        [Required]
        public string ResourceValue { get; set; }
    }
}
