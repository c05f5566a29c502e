// Stand-in for the host platform (Smartstore): the media folder tree (IFolderService) built from MediaFolder rows.
using Microsoft.EntityFrameworkCore;
using Smartstore.Collections;
using Smartstore.Core.Data;

namespace Smartstore.Core.Content.Media
{
    public interface IFolderService
    {
        /// <summary>A root node (Id 0, no folder) whose children are the albums.</summary>
        TreeNode<MediaFolderNode> GetRootNode();

        /// <summary>The node of the folder, or null.</summary>
        TreeNode<MediaFolderNode> GetNodeById(int id);

        /// <summary>The node of the folder path ("album/sub"), or null.</summary>
        TreeNode<MediaFolderNode> GetNodeByPath(string path);
    }

    public class FolderService : IFolderService
    {
        private readonly SmartDbContext _db;

        public FolderService(SmartDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Builds the folder tree anew from the database on every call, where Smartstore's
        /// FolderService returns a cached tree.
        /// </summary>
        public TreeNode<MediaFolderNode> GetRootNode()
        {
            var folders = _db.MediaFolders.AsNoTracking().ToList();
            var counts = _db.MediaFiles.AsNoTracking()
                .Where(x => !x.Deleted && x.FolderId != null)
                .GroupBy(x => x.FolderId.Value)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionary(x => x.Key, x => x.Count);

            var root = new TreeNode<MediaFolderNode>(new MediaFolderNode { Id = 0, Name = "Root", Path = string.Empty });
            var byParent = folders.ToLookup(x => x.ParentId ?? 0);

            void AddChildren(TreeNode<MediaFolderNode> parent, string album, int depth)
            {
                if (depth > 64)
                    return;

                foreach (var folder in byParent[parent.Value.Id].OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var isAlbum = folder.ParentId == null;
                    var node = parent.Append(new MediaFolderNode
                    {
                        Id = folder.Id,
                        Name = folder.Name,
                        Path = parent.Value.Path.Length == 0 ? folder.Name : parent.Value.Path + "/" + folder.Name,
                        ParentId = folder.ParentId,
                        IsAlbum = isAlbum,
                        AlbumName = isAlbum ? folder.Name : album,
                        Color = folder.Color,
                        OverlayIcon = folder.OverlayIcon,
                        OverlayColor = folder.OverlayColor,
                        CanDetectTracks = folder.CanDetectTracks,
                        FilesCount = counts.TryGetValue(folder.Id, out var n) ? n : 0
                    }, folder.Id);

                    AddChildren(node, isAlbum ? folder.Name : album, depth + 1);
                }
            }

            AddChildren(root, null, 0);
            return root;
        }

        public TreeNode<MediaFolderNode> GetNodeById(int id)
            => id <= 0 ? null : GetRootNode().SelectNodeById(id);

        public TreeNode<MediaFolderNode> GetNodeByPath(string path)
        {
            path = MediaService.NormalizePath(path);
            if (path.Length == 0)
                return null;
            return GetRootNode().Flatten(false).FirstOrDefault(x => string.Equals(x.Value.Path, path, StringComparison.OrdinalIgnoreCase));
        }
    }
}
