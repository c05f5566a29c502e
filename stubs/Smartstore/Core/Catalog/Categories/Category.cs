// Stand-in for the host platform (Smartstore): the category entity and its tree node.
using System.ComponentModel.DataAnnotations;
using Smartstore.Core.Localization;
using Smartstore.Core.Security;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Domain;

namespace Smartstore.Core.Catalog.Categories
{
    public class Category : EntityWithAttributes, ILocalizedEntity, ISlugSupported, IAclRestricted, IStoreRestricted
    {
        [Required, StringLength(400)]
        [LocalizedProperty]
        public string Name { get; set; }

        [LocalizedProperty]
        public string Description { get; set; }

        /// <summary>0 = top level.</summary>
        public int ParentId { get; set; }

        /// <summary>Ids from the top down to this category, e.g. "/1/5/" (same format as TreeNode.GetTreePath()).</summary>
        [StringLength(400)]
        public string TreePath { get; set; }

        public int? MediaFileId { get; set; }

        public bool Published { get; set; }

        public bool Deleted { get; set; }

        public int DisplayOrder { get; set; }

        public bool LimitedToStores { get; set; }

        public bool SubjectToAcl { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }

        /// <summary>The tree path of a category under a parent with the given path ("/" or "" for top level).</summary>
        public static string BuildTreePath(string parentTreePath, int id)
            => (string.IsNullOrEmpty(parentTreePath) ? "/" : parentTreePath.TrimEnd('/') + "/") + id + "/";
    }

    /// <summary>The value of a category tree node.</summary>
    public class CategoryNode
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string Name { get; set; }
        public string TreePath { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
        public int? MediaFileId { get; set; }
    }
}
