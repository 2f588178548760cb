namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// REST addresses and XPath expressions of the list, field and item caches. In the addresses {0}
    /// is the web's server-relative URL without its trailing slash and {1} the list's id.
    /// </summary>
    internal static class SPListResources
    {
        public const string Lists = "{0}/_api/web/lists";
        public const string List = "{0}/_api/web/lists(guid'{1}')";
        /// <summary>The list's template with its root folder inline.</summary>
        public const string ListRootFolder = "{0}/_api/web/lists(guid'{1}')?$select=BaseTemplate,RootFolder/ServerRelativeUrl&$expand=RootFolder";
        public const string Fields = "{0}/_api/web/lists(guid'{1}')/fields";
        public const string ContentTypes = "{0}/_api/web/lists(guid'{1}')/contenttypes";
        /// <summary>{2}: the item's id.</summary>
        public const string Item = "{0}/_api/web/lists(guid'{1}')/items({2})";
        /// <summary>{2}: the item's id.</summary>
        public const string ItemText = "{0}/_api/web/lists(guid'{1}')/items({2})/FieldValuesAsText";
        /// <summary>{2}: the escaped server-relative URL, quotes doubled.</summary>
        public const string ItemByUrl = "{0}/_api/web/lists(guid'{1}')/items?$filter=FileRef eq '{2}'";
        /// <summary>{1}: the escaped server-relative URL of the folder, quotes doubled.</summary>
        public const string FolderFiles = "{0}/_api/web/GetFolderByServerRelativeUrl('{1}')/Files?$expand=ListItemAllFields";
        /// <summary>{1}: the escaped server-relative URL of the folder, quotes doubled.</summary>
        public const string FolderFolders = "{0}/_api/web/GetFolderByServerRelativeUrl('{1}')/Folders?$expand=ListItemAllFields";
        public const string RegionalSettings = "{0}/_api/web/RegionalSettings";

        public const string EntryProperties = "/entry/content/m:properties";
        public const string FeedEntries = "/feed/entry";
        public const string FeedEntryProperties = "/feed/entry/content/m:properties";
        public const string EntryContentProperties = "content/m:properties";
        /// <summary>The properties of the entity expanded inline under an entry.</summary>
        public const string InlineProperties = "link/m:inline/entry/content/m:properties";

        public const string DataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        public const string MetadataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        public const string AtomNamespace = "http://www.w3.org/2005/Atom";
        public const string TypeScheme = "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme";

        public const string MissingProperty = "A required property is missing from the SharePoint answer.";
    }
}
