// Stand-in for the host platform (Smartstore): the currency entity (the work context's working currency).
using System.ComponentModel.DataAnnotations;
using Smartstore.Domain;

namespace Smartstore.Core.Common
{
    public class Currency : BaseEntity
    {
        [Required, StringLength(50)]
        public string Name { get; set; }

        [Required, StringLength(5)]
        public string CurrencyCode { get; set; }

        public decimal Rate { get; set; } = 1m;

        [StringLength(50)]
        public string DisplayLocale { get; set; }

        public bool Published { get; set; }

        public int DisplayOrder { get; set; }
    }
}
