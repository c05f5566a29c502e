// Stand-in for the host platform (Smartstore): the language entity.
using System.ComponentModel.DataAnnotations;
using Smartstore.Domain;

namespace Smartstore.Core.Localization
{
    public class Language : BaseEntity
    {
        [Required, StringLength(100)]
        public string Name { get; set; }

        [Required, StringLength(20)]
        public string LanguageCulture { get; set; }

        [Required, StringLength(2)]
        public string UniqueSeoCode { get; set; }

        [StringLength(50)]
        public string FlagImageFileName { get; set; }

        public bool Published { get; set; }

        public int DisplayOrder { get; set; }
    }
}
