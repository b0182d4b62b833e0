namespace DmsNetCommon.GenericTypes
{
    /// <summary>
    /// A user of the DMS, as an owner or collaborator of an item.
    /// </summary>
    public class DMSUser
    {
        public DMSUser(string userId, string name)
        {
            UserId = userId;
            Name = name;
        }

        public string UserId { get; }
        public string Name { get; }
    }
}
