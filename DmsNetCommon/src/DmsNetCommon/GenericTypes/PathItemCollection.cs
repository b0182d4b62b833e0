using System.Collections.Generic;
using System.Linq;

namespace DmsNetCommon.GenericTypes
{
    /// <summary>
    /// The folders from the root down to the current one. Two collections are equal when they
    /// hold the same folder ids in the same order.
    /// </summary>
    public class PathItemCollection
    {
        public PathItemCollection(string rootId, string rootName, string separator)
        {
            Separator = separator;
            Items = new List<PathItem> { new PathItem(rootId, rootName) };
        }

        public string Separator { get; }
        public List<PathItem> Items { get; }

        public void Append(PathItem item)
        {
            Items.Add(item);
        }

        public string FullPathString
        {
            get { return string.Join(Separator, Items.Select(i => i.Name)); }
        }

        public override bool Equals(object obj)
        {
            var other = obj as PathItemCollection;
            return other != null && Items.Select(i => i.FolderId).SequenceEqual(other.Items.Select(i => i.FolderId));
        }

        public override int GetHashCode()
        {
            return Items.Aggregate(17, (hash, i) => hash * 31 + (i.FolderId ?? "").GetHashCode());
        }
    }
}
