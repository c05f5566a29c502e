// Stand-in for the host platform (Smartstore): a newsletter subscription (one address per store).
using Smartstore.Domain;

namespace Smartstore.Core.Messaging
{
    public class NewsletterSubscription : BaseEntity
    {
        public string Email { get; set; }

        public bool Active { get; set; } = true;

        public int StoreId { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }
}
