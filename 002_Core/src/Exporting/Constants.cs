namespace Common.Constant
{
    /// <summary>
    /// The job folder's files and the XML the GUI writes into them (ActionsPage): the items file
    /// holds NavigationItem elements, the settings file one Item element.
    /// </summary>
    public static class Parameter
    {
        public const string EditProperties = Defaults.ItemsFileName;
        public const string TaskSettings = Defaults.InputFileName;
        public const string SettingsPath = "/ItemList/Item";
        public const string ListNodes = "/NavigationList/NavigationItem[@itemType='List']";
        public const string ItemNodes = "/NavigationList/NavigationItem[@itemType='Item']";

        // The action names the GUI starts the runner with.
        public const string editMetadataAction = "List Settings Update";
        public const string updateFilesMetadata = "Item Metadata Update";
        public const string exportMetadataFiles = "Metadata Export";
        public const string editMetadataORC = "Bulk Metadata Update";

        // Attributes of the settings Item: the export's target folder or the bulk update's
        // spreadsheet, the export's version option and the spreadsheet's sheet.
        public const string File = "File";
        public const string LatestVersionOnly = "latestVersionOnly";
        public const string SheetName = "Sheet";

        /// <summary>
        /// The bulk update spreadsheet's column with each item's URL: the first column of the
        /// metadata export.
        /// </summary>
        public const string FileUrlColumn = "FileDirRef";
    }

    /// <summary>
    /// Attributes of a NavigationItem, and the names of the update's error list.
    /// </summary>
    public static class OUpdateProperties
    {
        public const string URL = "URL";
        public const string ListID = "ListID";
        public const string ItemID = "ItemID";
        public const string ItemType = "itemType";
        public const string RestStatus = "RestStatus";
        public const string XPath = "XPath";
        public const string WriteProperties = "WriteProperties";
    }

    /// <summary>
    /// Literals of the value conversion. Multi values are ";#"-delimited, as SharePoint writes
    /// them, or ";"-separated as typed.
    /// </summary>
    public static class Constant
    {
        public const string BLANKSPACE = " ";
        public const string DELIMITTER = ";#";
        public const string DELIMITTER_COLLUMNS = ";";
        public const string UNIQUEAFFIX = ";#";
        public const string ENTERCHAR = "\\n";
        public const string DateConversionFormat = "yyyy-MM-ddTHH:mm:ss";
        public const string ZULU = "Z";
        public const string FILENAME = "File";

        /// <summary>
        /// A list setting left empty on the settings page is not changed.
        /// </summary>
        public const string NOCHANGE = "";

        // Boolean input, compared lower-cased.
        public const string YES = "yes";
        public const string TRUE = "true";
        public const string TRUEVALUE = "y";
        public const string ONE = "1";
        public const string NO = "no";
        public const string FALSE = "false";
        public const string ZERO = "0";
    }

    /// <summary>
    /// Field type names (SharePoint's TypeAsString) and field names the conversion knows.
    /// </summary>
    public static class Metadata
    {
        public const string ID = "ID";
        public const string Author = "Author";
        public const string Editor = "Editor";
        public const string Created = "Created";
        public const string Modified = "Modified";

        // System field names a file name value may start with.
        public const string title = "Title";
        public const string contentType = "ContentType";
        public const string created = "Created";
        public const string modified = "Modified";
        public const string createdBy = "Created_x0020_By";
        public const string modifiedBy = "Modified_x0020_By";
        public const string editor = "Editor";
        public const string checkInComment = "_CheckinComment";

        /// <summary>
        /// The user id of a user that could not be found.
        /// </summary>
        public const string Person = "-1";

        public const string Text = "Text";
        public const string Boolean = "Boolean";
        public const string Number = "Number";
        public const string Currency = "Currency";
        public const string Integer = "Integer";
        public const string Note = "Note";
        public const string URL = "URL";
        public const string Image = "Image";
        public const string DateTime = "DateTime";
        public const string PublishingScheduleStartDate = "PublishingScheduleStartDateFieldType";
        public const string PublishingScheduleEndDate = "PublishingScheduleEndDateFieldType";

        public const string TaxonomyPrefix = "Taxonomy";
        public const string Taxonomy = "TaxonomyFieldType";
        public const string TaxonomyMulti = "TaxonomyFieldTypeMulti";

        /// <summary>
        /// The lookup-id prefix a taxonomy value may carry; the related note field is written
        /// without it.
        /// </summary>
        public const string TaxonomyValueMarker = "-1;#";

        // Single-value choice fields: a delimited value must hold one entry.
        public const string Choice = "Choice";
        public const string OutcomeChoice = "OutcomeChoice";

        // Multi-value choices, rejoined with delimiters at both ends.
        public const string MultiChoice = "MultiChoice";

        // Lookups, resolved to the looked-up item's id.
        public const string Lookup_Single = "Lookup";
        public const string LookupMulti = "LookupMulti";

        // People, resolved through the site's users to "id;#login".
        public const string User = "User";
        public const string UserMulti = "UserMulti";
    }

    public static class CommonVariable
    {
        /// <summary>
        /// Upper-case part of the multi-line text field type.
        /// </summary>
        public const string MultilineFieldType = "NOTE";
    }

    public static class LogMessage
    {
        public const string MessageSectionError = "JobRunner";
    }
}
