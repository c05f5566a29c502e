// Stand-in for the host platform (Smartstore): generic tree node (media folder and category trees).
namespace Smartstore.Collections
{
    public class TreeNode<T>
    {
        private readonly List<TreeNode<T>> _children = new();

        public TreeNode(T value, object id = null)
        {
            Value = value;
            Id = id;
        }

        public T Value { get; set; }

        /// <summary>Node id used by <see cref="SelectNodeById"/> and <see cref="GetTreePath"/>; the root usually has none.</summary>
        public object Id { get; set; }

        public TreeNode<T> Parent { get; private set; }

        public IReadOnlyList<TreeNode<T>> Children => _children;

        public bool HasChildren => _children.Count > 0;

        public bool IsRoot => Parent == null;

        /// <summary>Distance to the root (root = 0).</summary>
        public int Depth
        {
            get
            {
                var depth = 0;
                for (var p = Parent; p != null; p = p.Parent)
                    depth++;
                return depth;
            }
        }

        public TreeNode<T> Append(T value, object id = null)
            => Append(new TreeNode<T>(value, id));

        public TreeNode<T> Append(TreeNode<T> node)
        {
            node.Parent?._children.Remove(node);
            node.Parent = this;
            _children.Add(node);
            return node;
        }

        public IEnumerable<TreeNode<T>> Flatten(bool includeSelf = true)
        {
            if (includeSelf)
                yield return this;
            foreach (var child in _children)
                foreach (var n in child.Flatten(true))
                    yield return n;
        }

        /// <summary>Finds this node or a descendant with the given id, or null.</summary>
        public TreeNode<T> SelectNodeById(object id)
        {
            if (id == null)
                return null;
            return Flatten(true).FirstOrDefault(n => n.Id != null && (Equals(n.Id, id) || n.Id.ToString() == id.ToString()));
        }

        /// <summary>Path of ids from the top to this node, like "/1/5/12/" (nodes without id are skipped).</summary>
        public string GetTreePath()
        {
            var ids = new List<string>();
            for (var n = this; n != null; n = n.Parent)
            {
                if (n.Id != null)
                    ids.Insert(0, n.Id.ToString());
            }
            return "/" + string.Join("/", ids) + (ids.Count > 0 ? "/" : string.Empty);
        }
    }
}
