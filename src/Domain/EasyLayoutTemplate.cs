using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Smartstore.Domain;

namespace QUALARA.EasyCreator.Domain
{
    /// <summary>
    /// A named, reusable layout (grid JSON).
    /// </summary>
    [Table("QualaraEasyCreator_Template")]
    public class EasyLayoutTemplate : BaseEntity
    {
        /// <summary>
        /// Stable identifier.
        /// </summary>
        [Required, StringLength(100)]
        public string Key { get; set; }

        /// <summary>
        /// Key is required and limited to 100 characters, matching EasyStory.TemplateKey, which
        /// stores it as a reference.
        /// </summary>
        [StringLength(255)]
        public string Name { get; set; }

        [StringLength(1000)]
        public string Description { get; set; }

        /// <summary>Grid layout JSON.</summary>
        [MaxLength]
        public string LayoutJson { get; set; }

        /// <summary>True for built-in templates.</summary>
        public bool IsSystem { get; set; }

        /// <summary>True once LayoutJson holds real content.</summary>
        public bool HasContent { get; set; }

        /// <summary>
        /// Timestamps are set by the caller; nothing in this entity fills them.
        /// </summary>
        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }
    }
}
