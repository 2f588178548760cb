namespace ListMetadataCollator
{
    /// <summary>
    /// Names the export uses: field and field-type names it compares with the list's, the names
    /// its rows are keyed by, file-name parts, progress texts, and the log sources of its steps.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Log sources of the item preparation.
        /// </summary>
        public static class Core
        {
            public const string InitializeFileInfo = "InitializeFileInfo";
            public const string UrlDecode = "UrlDecode";
        }

        /// <summary>
        /// Log sources and texts of the export's steps.
        /// </summary>
        public static class Custom
        {
            public const string AddPrincipal = "AddPrincipal";
            public const string AssociateMetadataForversionValue = "AssociateMetadataForversionValue";
            public const string CreateFolderItemWithStatusUpdate = "CreateFolderItemWithStatusUpdate";
            public const string DownloadFile = "DownloadFile";
            public const string EnumerateFilesAndMetadata = "EnumerateFilesAndMetadata";
            public const string EnumerateFolders = "EnumerateFolders";
            public const string EnumerateFoldersAndFiles = "EnumerateFoldersAndFiles";
            public const string Enumeratelatestversion = "EnumerateLatestVersion";
            public const string FieldInfo = "FieldInfo";
            public const string FieldError = "Field {0}: {1}";
            public const string FileVersion = "FileVersion";
            public const string Getversioncollection = "GetVersionCollection of {0}, field {1}: {2}";
            public const string Getversions = "GetVersions";
            public const string QueuedItem = "Queued item {0}";
            public const string LoadUsersAndGroupAsync = "LoadUsersAndGroupAsync";
            public const string Metadatainfo = "Metadata";
            public const string ModifiedValue = "ModifiedValue";
            public const string RetrieveFileWithVersions = "RetrieveFileWithVersions";
            public const string RetrieveMetadata = "RetrieveMetadata";
            public const string RetrievedEnumerateListItem = "EnumerateListItem";
            public const string RetrievedInitializeListItem = "InitializeListItem";
            public const string RetrievedNextURL = "Next page";
            public const string RetrievedSize = "Size";
            public const string SetMetadataValue = "SetMetadataValue";
            public const string SplitComplexStringLiteral = "SplitComplexStringLiteral";
            public const string TechnicalDebugging = "TechnicalDebugging";
            public const string URL = "Requesting {0}";
            public const string UserInfo = "UserInfo";
            public const string UserMulti = "UserMulti";
            public const string UserMultiDetails = "UserMultiDetails";
            public const string WriteMetadataForLatestVersions = "WriteMetadataForLatestVersions";
            public const string WriteMetadataForMultipleVersion = "WriteMetadataForMultipleVersion";
        }

        /// <summary>
        /// Keys of the values the export adds to an item's row.
        /// </summary>
        public static class Field
        {
            /// <summary>
            /// The item's location: its URL, or its folder's with ExportAbsolute off. It goes in
            /// the FileDirRef column, the first of every sheet.
            /// </summary>
            public const string Location = "FileDirRef";

            /// <summary>
            /// The item's source path, kept when no location could be made of it.
            /// </summary>
            public const string OriginalPath = "OriginalPath";
        }

        /// <summary>
        /// Field type names, as a field's type string gives them.
        /// </summary>
        public static class FieldType
        {
            public const string Currency = "Currency";
            public const string DateTime = "DateTime";
            public const string MultiChoice = "MultiChoice";
            public const string UserMulti = "UserMulti";
        }

        public static class General
        {
            public const string Dot = ".";
        }

        public static class MetaData
        {
            /// <summary>
            /// The key of an item's latest-version row.
            /// </summary>
            public const string Primaryheader = "Primaryheader";
        }

        public static class MetaDataFile
        {
            /// <summary>
            /// Added to an item's name for the path of its original metadata.
            /// </summary>
            public const string OriginalMetadataFileExtensionName = ".metadata";
        }

        /// <summary>
        /// Internal names of SharePoint's own fields.
        /// </summary>
        public static class Schema
        {
            public const string ContentType = "ContentType";
            public const string ContentTypeId = "ContentTypeId";
            public const string Created = "Created";
            public const string Modified = "Modified";
        }

        /// <summary>
        /// Progress reported to the runner.
        /// </summary>
        public static class Update
        {
            /// <summary>
            /// The job's action name, as the runner reports the export ("Metadata Export").
            /// </summary>
            public const string ActionName = "Metadata Export";

            /// <summary>
            /// Items done of the list's items.
            /// </summary>
            public const string EnumeratedItemsStatusFromLibrary = "{0} of {1}";
        }

        public static class VirtualDiskMapper
        {
            public const string MapVirtualDiskAction = "MapVirtualDiskAction";
        }
    }

    /// <summary>
    /// Log categories and sources of the collator and its writers.
    /// </summary>
    public static class LoggingConstants
    {
        public const string GeneralMessage = "General";
        public const string SPConnector = "SPConnector";
        public const string WriteRowsInSheet = "WriteRowsInSheet";
        public const string WriteToExcel = "WriteToExcel";
    }

    /// <summary>
    /// Trace categories of the export.
    /// </summary>
    public static class TraceCategories
    {
        public static class Custom
        {
            public const string General = "ListMetadataCollator";
        }
    }

    /// <summary>
    /// Texts shown to the user.
    /// </summary>
    public static class Translation
    {
        public const string Invalid_URL = "The list URL is not valid.";
    }
}
