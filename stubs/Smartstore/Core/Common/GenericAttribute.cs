// Stand-in for the host platform (Smartstore): the GenericAttribute entity (key/value rows attached to any entity).
using System.ComponentModel.DataAnnotations;
using Smartstore.Domain;

namespace Smartstore.Core.Common
{
    public class GenericAttribute : BaseEntity
    {
        [Required, StringLength(400)]
        public string KeyGroup { get; set; }

        [Required, StringLength(400)]
        public string Key { get; set; }

        public int EntityId { get; set; }

        public int StoreId { get; set; }

        public string Value { get; set; }
    }
}
