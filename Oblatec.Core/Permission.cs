namespace Oblatec.Core
{
    /// <summary>
    /// A grantable permission: its group, key (ID), display name and description.
    /// </summary>
    public class Permission
    {
        public Permission(string group, string id, string name, string description)
        {
            Group = group;
            ID = id;
            Name = name;
            Description = description;
        }

        public string Group { get; }
        public string ID { get; }
        public string Name { get; }
        public string Description { get; }
    }
}
