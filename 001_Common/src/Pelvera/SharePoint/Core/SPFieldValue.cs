namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// An item's value of one field, as text.
    /// </summary>
    public class SPFieldValue
    {
        public SPFieldValue(string value)
        {
            ValueText = value ?? string.Empty;
        }

        /// <summary>
        /// The value as SharePoint shows it (names of people and lookups, labels of terms), with
        /// yes/no values as 1 or 0; empty when the item has none.
        /// </summary>
        public string ValueText { get; private set; }
    }
}
