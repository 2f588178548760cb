namespace Metadata_Manager.Resources.Files
{
    /// <summary>
    /// Texts of the taxonomy import and export sheets and of the taxonomy tree levels.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// Headers of the first three columns of an imported or exported taxonomy sheet; the term
        /// levels follow from the fourth column on.
        /// </summary>
        public const string IMPORTINGFILEHEADER_STORENAME = "StoreName";
        public const string IMPORTINGFILEHEADER_GROUPNAME = "GroupName";
        public const string IMPORTINGFILEHEADER_TERMSETNAME = "TermSetName";

        /// <summary>
        /// Tree levels TaxManager.CreateTerm creates a term under: a term set or a term; the same
        /// texts as the Type of those tree nodes (GenericResources.TermSetString and TermString).
        /// </summary>
        public const string TREE_LEVEL_TERMSET = "Set";
        public const string TREE_LEVEL_TERM = "Term";
    }

    /// <summary>
    /// Category and method names of the taxonomy manager's log lines.
    /// </summary>
    public static class Log_Strings
    {
        public const string ADC_CLASS_NAME_TermManager = "TaxManager";
        public const string ADC_METHOD_NAME_TermSetImport = "Import";
        public const string ADC_METHOD_NAME_TermSetExport = "Export";
        public const string ADC_METHOD_NAME_CreateContentType = "CreateContentType";
        public const string ADC_METHOD_NAME_UpdateContentType = "UpdateContentType";
        public const string ADC_METHOD_NAME_CreateTermsetGroup = "CreateGroup";
        public const string ADC_METHOD_NAME_CreateTermset = "CreateTermSet";
        public const string ADC_METHOD_NAME_CreateTerm = "CreateTerm";
    }
}
