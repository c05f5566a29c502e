// Stand-in for the host platform (Smartstore): the URL slug of an entity.
using System.ComponentModel.DataAnnotations;
using Smartstore.Domain;

namespace Smartstore.Core.Seo
{
    [Microsoft.EntityFrameworkCore.Index(nameof(Slug))]
    [Microsoft.EntityFrameworkCore.Index(nameof(EntityName), nameof(EntityId), nameof(LanguageId))]
    public class UrlRecord : BaseEntity
    {
        public int EntityId { get; set; }

        [Required, StringLength(400)]
        public string EntityName { get; set; }

        [Required, StringLength(400)]
        public string Slug { get; set; }

        public bool IsActive { get; set; }

        public int LanguageId { get; set; }
    }

    /// <summary>Marks an entity that can have a URL slug.</summary>
    public interface ISlugSupported
    {
    }
}
