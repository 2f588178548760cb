namespace Metadata_Manager.Pages
{
    /// <summary>
    /// Kinds of node the explorer holds.
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// What an ExplorerItem stands for. The job file carries the name (ToString), and the
        /// runner picks its items by "List" and "Item". A term store is 0.
        /// </summary>
        public enum ExplorerItemType
        {
            TermStore,
            TermGroup,
            TermSet,
            Term,
            ContentType,
            Web,
            List,
            Item
        }
    }

    /// <summary>
    /// The explorer kinds under the names the list settings and import pages use.
    /// </summary>
    public static class ItemType
    {
        public const Enums.ExplorerItemType SPWeb = Enums.ExplorerItemType.Web;
        public const Enums.ExplorerItemType SPList = Enums.ExplorerItemType.List;
    }

    /// <summary>
    /// The explorer kinds under the name the condition window uses.
    /// </summary>
    public static class ItemTypeEnum
    {
        public const Enums.ExplorerItemType List = Enums.ExplorerItemType.List;
    }
}
