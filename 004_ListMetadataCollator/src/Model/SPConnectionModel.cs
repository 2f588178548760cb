namespace ListMetadataCollator.Model
{
    /// <summary>
    /// One column of the list as the export offers it: the field's internal and display names,
    /// the column type it is written as, and whether it is exported.
    /// </summary>
    public class SPConnectionModel
    {
        public string FieldInternalName { get; set; }

        public string FieldDisplayName { get; set; }

        /// <summary>
        /// The field type mapped to the export's column types (Date, Number, Text, Boolean ...).
        /// </summary>
        public string ColumnType { get; set; }

        public bool IsSelected { get; set; }
    }
}
