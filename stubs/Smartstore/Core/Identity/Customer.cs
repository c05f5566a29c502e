// Stand-in for the host platform (Smartstore): the customer entity (admin account, guests, system accounts).
using System.ComponentModel.DataAnnotations;
using Smartstore.Domain;

namespace Smartstore.Core.Identity
{
    public class Customer : BaseEntity
    {
        /// <summary>Identifies a guest visitor (kept in the "standin_guest" cookie).</summary>
        public Guid CustomerGuid { get; set; } = Guid.NewGuid();

        [StringLength(255)]
        public string Username { get; set; }

        [StringLength(255)]
        public string Email { get; set; }

        public bool IsSystemAccount { get; set; }

        public bool IsAdminAccount { get; set; }

        public bool Deleted { get; set; }

        public bool Active { get; set; } = true;

        public DateTime CreatedOnUtc { get; set; } = DateTime.UtcNow;
    }
}
