namespace DmsNetCommon.GenericTypes
{
    /// <summary>
    /// One folder of a path.
    /// </summary>
    public class PathItem
    {
        public PathItem(string folderId, string name)
        {
            FolderId = folderId;
            Name = name;
        }

        public string FolderId { get; }
        public string Name { get; }
    }
}
