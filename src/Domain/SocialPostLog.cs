using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Smartstore.Domain;

namespace QUALARA.EasyCreator.Domain
{
    /// <summary>
    /// One publish attempt/result per (story x channel).
    /// </summary>
    [Table("QualaraEasyCreator_SocialPost")]
    public class SocialPostLog : BaseEntity
    {
        /// <summary>
        /// StoryId and ChannelAccountId reference EasyStory and SocialChannelAccount by id only; no
        /// navigation properties are declared.
        /// </summary>
        public int StoryId { get; set; }

        public int ChannelAccountId { get; set; }

        /// <summary>
        /// Status is stored as a plain integer column; SocialPostStatus gives its meaning.
        /// </summary>
        public SocialPostStatus Status { get; set; }

        /// <summary>
        /// Null until a post has gone out.
        /// </summary>
        public DateTime? PostedOnUtc { get; set; }

        /// <summary>Provider-returned post id.</summary>
        [StringLength(255)]
        public string ExternalId { get; set; }

        /// <summary>Canonical URL on the provider.</summary>
        [StringLength(1000)]
        public string ExternalUrl { get; set; }

        [MaxLength]
        public string Error { get; set; }

        /// <summary>
        /// Attempts counts tries for this story and channel pair.
        /// </summary>
        public int Attempts { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }
    }
}
