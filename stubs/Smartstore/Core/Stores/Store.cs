// Stand-in for the host platform (Smartstore): the store entity, the store mapping and the store-restriction marker.
using System.ComponentModel.DataAnnotations;
using Smartstore.Domain;

namespace Smartstore.Core.Stores
{
    public class Store : BaseEntity
    {
        [Required, StringLength(400)]
        public string Name { get; set; }

        [Required, StringLength(400)]
        public string Url { get; set; }

        public bool SslEnabled { get; set; }

        public int DisplayOrder { get; set; }
    }

    /// <summary>Limits an entity (LimitedToStores) to the stores it is mapped to.</summary>
    [Microsoft.EntityFrameworkCore.Index(nameof(EntityName), nameof(EntityId))]
    public class StoreMapping : BaseEntity
    {
        public int EntityId { get; set; }

        [Required, StringLength(400)]
        public string EntityName { get; set; }

        public int StoreId { get; set; }
    }

    public interface IStoreRestricted
    {
        bool LimitedToStores { get; set; }
    }
}
