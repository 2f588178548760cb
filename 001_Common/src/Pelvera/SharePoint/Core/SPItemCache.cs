using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.BrivoLix.Core.Utilities;
using Pelvera.SharePoint.Core.Utilities;
using Pelvera.Windows.Logging;

namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// One item, file or folder of a list. Its values are read on first access and read again after
    /// an update; UpdateMetadata writes values in the text forms the job runner produces.
    /// </summary>
    public class SPItemCache
    {
        private const string LogCategory = "SPItemCache";
        private const string CDataStart = "<![CDATA[";
        private const string CDataEnd = "]]>";

        private static readonly XNamespace D = SPListResources.DataNamespace;
        private static readonly XNamespace M = SPListResources.MetadataNamespace;

        private readonly SPListCache _containingList;
        private AsyncLazy<IDictionary<SPFieldCache, SPFieldValue>> _itemPropertiesInitializer;

        /// <param name="properties">the item's properties from a list item entry</param>
        internal SPItemCache(SPListCache containingList, XPathNavigator properties)
        {
            _containingList = containingList;

            ID = properties.SelectSingleNode("d:Id", SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty)
                .ValueAsInt;
            ServerRelativeUrl = properties.SelectSingleNode("d:FileRef", SPOnlineClaimsContext.DefaultNamespaces)
                .GetNodeValueOrEmpty();

            _itemPropertiesInitializer = NewPropertiesInitializer();
        }

        public SPListCache ContainingList => _containingList;

        /// <summary>
        /// The item's values by field, for the fields the item answers.
        /// </summary>
        public Task<IDictionary<SPFieldCache, SPFieldValue>> ItemProperties => _itemPropertiesInitializer.Value;

        internal int ID { get; private set; }

        /// <summary>
        /// The file's or folder's server-relative URL; empty for an item of a list.
        /// </summary>
        internal string ServerRelativeUrl { get; private set; }

        private AsyncLazy<IDictionary<SPFieldCache, SPFieldValue>> NewPropertiesInitializer()
        {
            return new AsyncLazy<IDictionary<SPFieldCache, SPFieldValue>>(() => GetItemPropertiesAsync(),
                LazyThreadSafetyMode.PublicationOnly);
        }

        private string ItemUri(string format)
        {
            return _containingList.ListUri(format, ID.ToString(CultureInfo.InvariantCulture));
        }

        private async Task<IDictionary<SPFieldCache, SPFieldValue>> GetItemPropertiesAsync()
        {
            IList<SPFieldCache> fields = await _containingList.Fields;
            // Both requests are sent before either is awaited: the values as text, and the item's own
            // values for the yes/no fields, whose text is in the web's language.
            Task<XPathDocument> textDocumentTask = _containingList.Context.GetDocumentAsync(ItemUri(SPListResources.ItemText), true);
            Task<XPathDocument> valueDocumentTask = _containingList.Context.GetDocumentAsync(ItemUri(SPListResources.Item), true);
            await Task.WhenAll(textDocumentTask, valueDocumentTask);

            XPathNavigator texts = textDocumentTask.Result.CreateNavigator()
                .SelectSingleNode(SPListResources.EntryProperties, SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty);
            XPathNavigator values = valueDocumentTask.Result.CreateNavigator()
                .SelectSingleNode(SPListResources.EntryProperties, SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty);

            Dictionary<SPFieldCache, SPFieldValue> properties = new Dictionary<SPFieldCache, SPFieldValue>();
            foreach (SPFieldCache field in fields)
            {
                XPathNavigator value;
                if (field.FieldTypeKind == SPFieldCache.BooleanKind)
                {
                    value = values.SelectSingleNode("d:" + field.EntityPropertyName, SPOnlineClaimsContext.DefaultNamespaces);
                    if (value != null)
                    {
                        properties[field] = new SPFieldValue(value.Value.Length == 0 ? string.Empty : value.ValueAsBoolean ? "1" : "0");
                    }
                    continue;
                }
                // The text answer writes each "_" of a name as "_x005f_".
                value = texts.SelectSingleNode("d:" + field.InternalName.Replace("_", "_x005f_"), SPOnlineClaimsContext.DefaultNamespaces);
                if (value != null)
                {
                    properties[field] = new SPFieldValue(value.Value);
                }
            }
            return properties;
        }

        /// <summary>
        /// Writes the values, by field internal name, to the item in one update. Values come as the
        /// runner's text: "Label|guid" terms (CDATA-wrapped or not, ";"-joined), lookup and person
        /// ids ("2", "2;#Marketing", ";#7;#;#9;#"), 1/0 or true/false, invariant numbers, dates in
        /// the web's locale or ISO form, links and images as HTML or "url, description". Values of
        /// the fields named in multiLineFields keep their line breaks; other text is made one line.
        /// An empty value clears the field. A value of an unknown field or one that does not read as
        /// its field's kind is logged and left out.
        /// </summary>
        public async Task UpdateMetadata(Dictionary<string, string> metadata, List<string> multiLineFields)
        {
            IList<SPFieldCache> fields = await _containingList.Fields;
            CultureInfo culture = new CultureInfo(await _containingList.ParentWeb.LocaleId);
            TimeZoneInfo timeZone = await _containingList.ParentWeb.TimeZone;

            XElement values = new XElement(M + "properties");
            foreach (KeyValuePair<string, string> entry in metadata)
            {
                SPFieldCache field = fields.FirstOrDefault(f => string.Equals(f.InternalName, entry.Key, StringComparison.InvariantCultureIgnoreCase));
                if (field == null)
                {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, LogCategory, "UpdateMetadata",
                        "List '{0}' has no field '{1}'; its value is left out.", _containingList.Title, entry.Key);
                    continue;
                }
                bool multiLine = multiLineFields != null && multiLineFields.Contains(entry.Key, StringComparer.InvariantCultureIgnoreCase);
                try
                {
                    values.Add(ToProperty(field, entry.Value, multiLine, culture, timeZone));
                }
                catch (FormatException ex)
                {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, LogCategory, "UpdateMetadata",
                        "Value '{0}' of field '{1}' is left out : {2}", entry.Value, field.InternalName, ex.Message);
                }
            }

            if (!values.HasElements)
            {
                return;
            }
            await _containingList.MergeAsync(ItemUri(SPListResources.Item), _containingList.ItemEntityTypeName, values);
            _itemPropertiesInitializer = NewPropertiesInitializer();
        }

        #region Value conversion

        /// <summary>
        /// The value as the item property of its field; FormatException when it does not read as the
        /// field's kind.
        /// </summary>
        private static XElement ToProperty(SPFieldCache field, string text, bool multiLine, CultureInfo culture, TimeZoneInfo timeZone)
        {
            string value = text ?? string.Empty;
            // Terms come wrapped in CDATA so that they can stand in XML as they are.
            if (value.StartsWith(CDataStart, StringComparison.Ordinal) && value.EndsWith(CDataEnd, StringComparison.Ordinal))
            {
                value = value.Substring(CDataStart.Length, value.Length - CDataStart.Length - CDataEnd.Length);
            }

            bool lookup = field.FieldTypeKind == SPFieldCache.LookupKind || field.FieldTypeKind == SPFieldCache.UserKind;
            bool multiple = field.AllowMultipleValues || field.FieldType.EndsWith("Multi", StringComparison.Ordinal);
            string name = field.EntityPropertyName + (lookup ? "Id" : string.Empty);

            if (value.Trim().Length == 0)
            {
                return new XElement(D + name, new XAttribute(M + "null", "true"));
            }

            if (lookup)
            {
                List<int> ids = LookupIds(value);
                if (multiple)
                {
                    return Collection(name, "Edm.Int32", ids.Select(id => new XElement(D + "element", id)));
                }
                if (ids.Count > 1)
                {
                    throw new FormatException("the field takes one value, not " + ids.Count);
                }
                return new XElement(D + name, new XAttribute(M + "type", "Edm.Int32"), ids[0]);
            }

            if (field.FieldType.StartsWith("TaxonomyFieldType", StringComparison.Ordinal))
            {
                List<XElement> terms = Terms(value).Select(t => TermValue("element", t)).ToList();
                if (multiple)
                {
                    return Collection(name, "SP.Taxonomy.TaxonomyFieldValue", terms);
                }
                if (terms.Count > 1)
                {
                    throw new FormatException("the field takes one term, not " + terms.Count);
                }
                return TermValue(name, Terms(value)[0]);
            }

            switch (field.FieldTypeKind)
            {
                case SPFieldCache.BooleanKind:
                    return new XElement(D + name, new XAttribute(M + "type", "Edm.Boolean"), XmlConvert.ToString(ReadBoolean(value)));

                case SPFieldCache.NumberKind:
                case SPFieldCache.CurrencyKind:
                    double number;
                    if (!double.TryParse(value.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number))
                    {
                        throw new FormatException("not a number");
                    }
                    return new XElement(D + name, new XAttribute(M + "type", "Edm.Double"), number.ToString("R", CultureInfo.InvariantCulture));

                case SPFieldCache.IntegerKind:
                    int integer;
                    if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
                    {
                        throw new FormatException("not a whole number");
                    }
                    return new XElement(D + name, new XAttribute(M + "type", "Edm.Int32"), integer);

                case SPFieldCache.DateTimeKind:
                    return new XElement(D + name, new XAttribute(M + "type", "Edm.DateTime"),
                        ToUniversalTime(value, culture, timeZone).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));

                case SPFieldCache.MultiChoiceKind:
                    string[] choices = value.Contains(";#")
                        ? RpcText.SplitRpcMultiValueString(value)
                        : value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
                    return Collection(name, "Edm.String", choices.Select(c => new XElement(D + "element", c)));

                case SPFieldCache.UrlKind:
                    string[] link = ReadLink(value);
                    return new XElement(D + name, new XAttribute(M + "type", "SP.FieldUrlValue"),
                        new XElement(D + "Description", link[1]), new XElement(D + "Url", link[0]));

                default:
                    return new XElement(D + name, multiLine
                        ? value.Replace("\r\n", "\n")
                        : Regex.Replace(value.Trim(), "\\s*[\\r\\n]+\\s*", " "));
            }
        }

        private static XElement Collection(string name, string type, IEnumerable<XElement> elements)
        {
            return new XElement(D + name, new XAttribute(M + "type", "Collection(" + type + ")"), elements);
        }

        private static XElement TermValue(string name, KeyValuePair<string, Guid> term)
        {
            // WssId -1 lets the server find or add the term in the site's hidden term list.
            return new XElement(D + name, new XAttribute(M + "type", "SP.Taxonomy.TaxonomyFieldValue"),
                new XElement(D + "Label", term.Key),
                new XElement(D + "TermGuid", term.Value.ToString()),
                new XElement(D + "WssId", new XAttribute(M + "type", "Edm.Int32"), -1));
        }

        /// <summary>
        /// Ids of "2", "2;#Marketing", "1;#Finance;#2;#Marketing" (id and text pairs) or
        /// ";#7;#;#9;#" (ids alone).
        /// </summary>
        private static List<int> LookupIds(string value)
        {
            IEnumerable<string> ids = value.StartsWith(";#", StringComparison.Ordinal)
                ? RpcText.SplitRpcMultiValueString(value)
                : value.Split(new[] { ";#" }, StringSplitOptions.None).Where((part, index) => index % 2 == 0);
            List<int> result = new List<int>();
            foreach (string id in ids)
            {
                int number;
                if (!int.TryParse(id.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    throw new FormatException("'" + id + "' is not an item id");
                }
                result.Add(number);
            }
            if (result.Count == 0)
            {
                throw new FormatException("no item id");
            }
            return result;
        }

        /// <summary>
        /// Labels and ids of "Label|guid" terms joined by ";" or ";#"; the numbers a stored value puts
        /// before its terms ("-1;#Label|guid") are passed over.
        /// </summary>
        private static List<KeyValuePair<string, Guid>> Terms(string value)
        {
            List<KeyValuePair<string, Guid>> terms = new List<KeyValuePair<string, Guid>>();
            foreach (string part in Regex.Split(value, ";#?").Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                int wssId;
                if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out wssId))
                {
                    continue;
                }
                int separator = part.LastIndexOf('|');
                Guid termId;
                if (separator < 0 || !Guid.TryParse(part.Substring(separator + 1), out termId))
                {
                    throw new FormatException("'" + part + "' is not a term as Label|guid");
                }
                terms.Add(new KeyValuePair<string, Guid>(part.Substring(0, separator), termId));
            }
            if (terms.Count == 0)
            {
                throw new FormatException("no term");
            }
            return terms;
        }

        private static bool ReadBoolean(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                    return true;
                case "0":
                case "false":
                case "no":
                    return false;
                default:
                    throw new FormatException("not yes or no");
            }
        }

        /// <summary>
        /// A date in the web's locale or in ISO form; one without an offset is a time of the web's
        /// time zone, or of UTC when that zone is not known here.
        /// </summary>
        private static DateTime ToUniversalTime(string value, CultureInfo culture, TimeZoneInfo timeZone)
        {
            DateTime date;
            DateTimeStyles styles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind;
            if (!DateTime.TryParse(value, culture, styles, out date) && !DateTime.TryParse(value, CultureInfo.InvariantCulture, styles, out date))
            {
                throw new FormatException("not a date");
            }
            if (date.Kind == DateTimeKind.Local)
            {
                return date.ToUniversalTime();
            }
            if (date.Kind == DateTimeKind.Unspecified)
            {
                return timeZone == null ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : TimeZoneInfo.ConvertTimeToUtc(date, timeZone);
            }
            return date;
        }

        /// <summary>
        /// Address and description of &lt;a href="url"&gt;text&lt;/a&gt;, &lt;img src="url"/&gt;
        /// or "url, description"; a bare address is its own description.
        /// </summary>
        private static string[] ReadLink(string value)
        {
            Match anchor = Regex.Match(value, "<a\\s[^>]*href\\s*=\\s*[\"']?(?<url>[^\"'>\\s]+)[\"']?[^>]*>(?<text>.*?)</a>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (anchor.Success)
            {
                return new[] { anchor.Groups["url"].Value, WebUtility.HtmlDecode(anchor.Groups["text"].Value) };
            }
            Match image = Regex.Match(value, "<img\\s[^>]*src\\s*=\\s*[\"']?(?<url>[^\"'>\\s]+)", RegexOptions.IgnoreCase);
            if (image.Success)
            {
                return new[] { image.Groups["url"].Value, image.Groups["url"].Value };
            }
            int comma = value.IndexOf(", ", StringComparison.Ordinal);
            return comma < 0
                ? new[] { value.Trim(), value.Trim() }
                : new[] { value.Substring(0, comma).Trim(), value.Substring(comma + 2).Trim() };
        }

        #endregion
    }
}
