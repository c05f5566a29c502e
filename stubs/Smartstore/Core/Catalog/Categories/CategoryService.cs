// Stand-in for the host platform (Smartstore): ICategoryService, the category tree built from Category rows.
using Microsoft.EntityFrameworkCore;
using Smartstore.Collections;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Core.Stores;

namespace Smartstore.Core.Catalog.Categories
{
    public interface ICategoryService
    {
        /// <summary>
        /// The category tree: a root node without id (Name "Home") whose descendants carry the category ids,
        /// so SelectNodeById(id)?.GetTreePath() gives "/1/5/". rootCategoryId &gt; 0 returns that category's node.
        /// Without includeHidden, unpublished categories (and everything below them), ACL-restricted ones for non-admins
        /// and ones not mapped to storeId (&gt; 0) are left out.
        /// </summary>
        Task<TreeNode<CategoryNode>> GetCategoryTreeAsync(int rootCategoryId = 0, bool includeHidden = false, int storeId = 0);
    }

    public class CategoryService : ICategoryService
    {
        private readonly SmartDbContext _db;
        private readonly IWorkContext _workContext;

        public CategoryService(SmartDbContext db, IWorkContext workContext)
        {
            _db = db;
            _workContext = workContext;
        }

        public async Task<TreeNode<CategoryNode>> GetCategoryTreeAsync(int rootCategoryId = 0, bool includeHidden = false, int storeId = 0)
        {
            var query = _db.Categories.AsNoTracking().Where(x => !x.Deleted);

            if (!includeHidden)
            {
                query = query.Where(x => x.Published);

                if (!(_workContext.CurrentCustomer?.IsAdmin() ?? false))
                    query = query.Where(x => !x.SubjectToAcl);

                if (storeId > 0)
                {
                    query = query.Where(x => !x.LimitedToStores
                        || _db.Set<StoreMapping>().Any(m => m.EntityName == nameof(Category) && m.EntityId == x.Id && m.StoreId == storeId));
                }
            }

            var categories = await query.ToListAsync();
            var byParent = categories.ToLookup(x => x.ParentId);
            var root = new TreeNode<CategoryNode>(new CategoryNode { Name = "Home", TreePath = "/" });

            void AddChildren(TreeNode<CategoryNode> parent, int parentId, int depth)
            {
                if (depth > 64)
                    return;

                foreach (var c in byParent[parentId].OrderBy(x => x.DisplayOrder).ThenBy(x => x.Name))
                {
                    var node = parent.Append(new CategoryNode
                    {
                        Id = c.Id,
                        ParentId = c.ParentId,
                        Name = c.Name,
                        TreePath = c.TreePath,
                        Published = c.Published,
                        DisplayOrder = c.DisplayOrder,
                        MediaFileId = c.MediaFileId
                    }, c.Id);
                    AddChildren(node, c.Id, depth + 1);
                }
            }

            AddChildren(root, 0, 0);

            return rootCategoryId > 0 ? root.SelectNodeById(rootCategoryId) : root;
        }
    }
}
