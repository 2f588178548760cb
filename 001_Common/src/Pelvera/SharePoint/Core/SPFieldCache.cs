using System.Collections.Generic;
using System.Xml.XPath;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.BrivoLix.Core.Utilities;

namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// One field of a list, as the list's fields answer describes it: its names and type, its
    /// flags, and what its kind adds (choices, lookup target, term set, number format).
    /// </summary>
    public class SPFieldCache
    {
        #region SharePoint field kinds (FieldTypeKind)

        internal const int IntegerKind = 1;
        internal const int TextKind = 2;
        internal const int NoteKind = 3;
        internal const int DateTimeKind = 4;
        internal const int CounterKind = 5;
        internal const int LookupKind = 7;
        internal const int BooleanKind = 8;
        internal const int NumberKind = 9;
        internal const int CurrencyKind = 10;
        internal const int UrlKind = 11;
        internal const int ComputedKind = 12;
        internal const int MultiChoiceKind = 15;
        internal const int CalculatedKind = 17;
        internal const int AttachmentsKind = 19;
        internal const int UserKind = 20;

        #endregion

        private readonly SPListCache _parentList;

        internal SPFieldCache(SPListCache parentList, XPathNavigator properties)
        {
            _parentList = parentList;

            ID = Read(properties, "d:Id");
            InternalName = properties.SelectSingleNode("d:InternalName", SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty)
                .Value;
            DisplayName = Read(properties, "d:Title");
            FieldType = Read(properties, "d:TypeAsString");
            FieldTypeKind = ReadInt(properties, "d:FieldTypeKind");
            EntityPropertyName = Read(properties, "d:EntityPropertyName");
            if (string.IsNullOrEmpty(EntityPropertyName))
            {
                EntityPropertyName = InternalName;
            }

            Hidden = ReadFlag(properties, "d:Hidden");
            ReadOnlyField = ReadFlag(properties, "d:ReadOnlyField");
            Required = ReadFlag(properties, "d:Required");
            AllowMultipleValues = ReadFlag(properties, "d:AllowMultipleValues");
            // Values the server works out itself cannot be written, whatever the read-only flag says.
            IsUpdateable = !ReadOnlyField && FieldTypeKind != CounterKind && FieldTypeKind != ComputedKind
                && FieldTypeKind != CalculatedKind && FieldTypeKind != AttachmentsKind;

            // A date field's format is a number: 0 for dates alone, 1 for dates with times.
            string displayFormat = Read(properties, "d:DisplayFormat");
            Format = FieldTypeKind == DateTimeKind && displayFormat.Length > 0
                ? (displayFormat == "0" ? "DateOnly" : "DateTime")
                : displayFormat;
            IsPercentage = ReadFlag(properties, "d:ShowAsPercentage");
            CurrencyLocaleId = ReadInt(properties, "d:CurrencyLocaleId");

            Choices = new List<string>();
            foreach (XPathNavigator choice in properties.Select("d:Choices/d:element", SPOnlineClaimsContext.DefaultNamespaces))
            {
                Choices.Add(choice.Value);
            }

            LookupList = Read(properties, "d:LookupList");
            LookupField = Read(properties, "d:LookupField");
            LookupWebId = Read(properties, "d:LookupWebId");

            // A term field keeps its labels and term ids as text in a hidden note field as well.
            RelatedFieldId = Read(properties, "d:TextField");
            TermStoreId = Read(properties, "d:SspId");
            TermSetId = Read(properties, "d:TermSetId");
            XPathNavigator keyword = properties.SelectSingleNode("d:IsKeyword", SPOnlineClaimsContext.DefaultNamespaces);
            IsEnterpriseKeyword = keyword == null ? (bool?)null : keyword.ValueAsBoolean;
        }

        private static string Read(XPathNavigator properties, string xpath)
        {
            return properties.SelectSingleNode(xpath, SPOnlineClaimsContext.DefaultNamespaces).GetNodeValueOrEmpty();
        }

        private static int ReadInt(XPathNavigator properties, string xpath)
        {
            XPathNavigator node = properties.SelectSingleNode(xpath, SPOnlineClaimsContext.DefaultNamespaces);
            return node == null || string.IsNullOrEmpty(node.Value) ? 0 : node.ValueAsInt;
        }

        private static bool ReadFlag(XPathNavigator properties, string xpath)
        {
            XPathNavigator node = properties.SelectSingleNode(xpath, SPOnlineClaimsContext.DefaultNamespaces);
            return node != null && !string.IsNullOrEmpty(node.Value) && node.ValueAsBoolean;
        }

        public SPListCache ParentList => _parentList;

        public string ID { get; private set; }

        public string InternalName { get; private set; }

        public string DisplayName { get; private set; }

        /// <summary>
        /// The type's name, e.g. "Text", "Lookup", "UserMulti", "TaxonomyFieldType".
        /// </summary>
        public string FieldType { get; private set; }

        public int FieldTypeKind { get; private set; }

        /// <summary>
        /// "DateOnly" or "DateTime" for date fields.
        /// </summary>
        public string Format { get; private set; }

        public bool Hidden { get; private set; }

        public bool ReadOnlyField { get; private set; }

        public bool IsUpdateable { get; private set; }

        public bool Required { get; private set; }

        public bool IsPercentage { get; private set; }

        /// <summary>
        /// The locale of a currency field's amounts; 0 for other fields.
        /// </summary>
        public int CurrencyLocaleId { get; private set; }

        public IList<string> Choices { get; private set; }

        /// <summary>
        /// The id of the list a lookup or person field looks up, e.g. "{7d21f623-...}".
        /// </summary>
        public string LookupList { get; private set; }

        public string LookupField { get; private set; }

        public string LookupWebId { get; private set; }

        /// <summary>
        /// A term field's hidden note field.
        /// </summary>
        public string RelatedFieldId { get; private set; }

        public string TermStoreId { get; private set; }

        public string TermSetId { get; private set; }

        /// <summary>
        /// Whether a term field takes enterprise keywords; null for fields that hold no terms.
        /// </summary>
        public bool? IsEnterpriseKeyword { get; private set; }

        /// <summary>
        /// The name an item's value is read and written under; lookups and people add "Id".
        /// </summary>
        internal string EntityPropertyName { get; private set; }

        internal bool AllowMultipleValues { get; private set; }
    }
}
