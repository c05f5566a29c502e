/*
 * Defines one design unit of a story page: its markup, a type label and timestamps, stored in its
 * own table, with the markup localizable per language through Smartstore's localization.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Smartstore.Core.Localization;
using Smartstore.Domain;

namespace QUALARA.EasyCreator.Domain
{
    /// <summary>
    /// Panel (design unit) of a story page.
    /// </summary>
    [Table("QualaraEasyCreator_Panel")]
    public class EasyPanel : BaseEntity, ILocalizedEntity, INamedEntity
    {
        /// <summary>
        /// Plain integer key of the story this panel belongs to; no navigation property or foreign
        /// key attribute is declared here.
        /// </summary>
        public int StoryId { get; set; }

        /// <summary>
        /// Required, at most 50 characters.
        /// </summary>
        [Required, StringLength(50)]
        public string NodeKey { get; set; }

        [StringLength(50)]
        public string Type { get; set; }

        /// <summary>
        /// Unbounded text column whose value can be overridden per language.
        /// </summary>
        [MaxLength]
        [LocalizedProperty]
        public string Html { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }
    }
}
