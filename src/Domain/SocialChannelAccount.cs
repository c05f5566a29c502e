/*
 * Defines a configured publishing channel for one store, holding its provider, display name,
 * stored credentials, a message template and an enabled flag with a display order.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Smartstore.Domain;

namespace QUALARA.EasyCreator.Domain
{
    /// <summary>
    /// A configured publishing channel stories can be sent to.
    /// </summary>
    [Table("QualaraEasyCreator_SocialAccount")]
    public class SocialChannelAccount : BaseEntity
    {
        /// <summary>
        /// Required, at most 30 characters.
        /// </summary>
        [Required, StringLength(30)]
        public string Provider { get; set; }

        [StringLength(30)]
        public string Channel { get; set; }

        /// <summary>
        /// Required, at most 255 characters.
        /// </summary>
        [Required, StringLength(255)]
        public string DisplayName { get; set; }

        /// <summary>
        /// Unbounded text column; nothing in this class encrypts or decrypts it.
        /// </summary>
        [MaxLength]
        public string CredentialsEncrypted { get; set; }

        [MaxLength]
        public string MessageTemplate { get; set; }

        /// <summary>
        /// New instances start enabled unless set otherwise.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public int StoreId { get; set; }

        /// <summary>
        /// Ordering value for listing accounts.
        /// </summary>
        public int DisplayOrder { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }
    }
}
