// Stand-in for a SharePoint server, which can't be had here: the part of CAML list queries the
// project builds (<View Scope=...><Query><Where>...</Where><OrderBy>...</OrderBy></Query><RowLimit>),
// evaluated over the loaded items. Comparisons: Eq, Neq, Gt, Lt, Geq, Leq, Contains, BeginsWith,
// IsNull, IsNotNull, joined by And/Or. Text compares ignoring case, numbers as numbers; lookup and
// user values ("3;#Finance") compare by their text, or by their id with FieldRef LookupId="TRUE".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public static class Caml
    {
        /// <summary>Items of the list the view selects. Without Scope only the root folder's items
        /// and folders; Scope="Recursive" all items but no folders; "RecursiveAll" everything.</summary>
        public static List<Item> Query(SPList list, string viewXml)
        {
            XElement view = string.IsNullOrWhiteSpace(viewXml) ? new XElement("View") : XElement.Parse(viewXml);
            string scope = (string)view.Attribute("Scope") ?? "";
            IEnumerable<Item> items = list.Items;
            if (scope.Equals("Recursive", StringComparison.OrdinalIgnoreCase)) items = items.Where(i => !i.IsFolder);
            else if (!scope.Equals("RecursiveAll", StringComparison.OrdinalIgnoreCase)) items = items.Where(i => i["FileDirRef"] == list.RootFolderUrl);

            XElement query = view.Element("Query") ?? view;
            XElement where = query.Elements("Where").Elements().FirstOrDefault();
            if (where != null) items = items.Where(i => Test(where, i));

            XElement orderBy = query.Elements("OrderBy").Elements("FieldRef").FirstOrDefault();
            if (orderBy != null)
            {
                string name = (string)orderBy.Attribute("Name");
                bool ascending = !"FALSE".Equals((string)orderBy.Attribute("Ascending"), StringComparison.OrdinalIgnoreCase);
                items = ascending ? items.OrderBy(i => Text(i, name, false), Comparer<string>.Create(Compare))
                                  : items.OrderByDescending(i => Text(i, name, false), Comparer<string>.Create(Compare));
            }
            int rowLimit;
            if (int.TryParse((string)view.Element("RowLimit"), out rowLimit) && rowLimit > 0) items = items.Take(rowLimit);
            return items.ToList();
        }

        static bool Test(XElement condition, Item item)
        {
            string op = condition.Name.LocalName;
            if (op == "And") return condition.Elements().All(c => Test(c, item));
            if (op == "Or") return condition.Elements().Any(c => Test(c, item));
            XElement fieldRef = condition.Element("FieldRef");
            string actual = Text(item, (string)fieldRef.Attribute("Name"),
                "TRUE".Equals((string)fieldRef.Attribute("LookupId"), StringComparison.OrdinalIgnoreCase));
            string expected = (string)condition.Element("Value") ?? "";
            switch (op)
            {
                case "IsNull": return string.IsNullOrEmpty(actual);
                case "IsNotNull": return !string.IsNullOrEmpty(actual);
                case "Eq": return actual != null && Compare(actual, expected) == 0;
                case "Neq": return actual == null || Compare(actual, expected) != 0;
                case "Gt": return actual != null && Compare(actual, expected) > 0;
                case "Lt": return actual != null && Compare(actual, expected) < 0;
                case "Geq": return actual != null && Compare(actual, expected) >= 0;
                case "Leq": return actual != null && Compare(actual, expected) <= 0;
                case "Contains": return actual != null && actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return actual != null && actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                default: throw new NotSupportedException("CAML <" + op + "> is not supported by the stand-in.");
            }
        }

        /// <summary>A field's value as CAML compares it; lookup-like values give their text or id.</summary>
        static string Text(Item item, string fieldName, bool lookupId)
        {
            string value = item[fieldName];
            Field field = item.List.FindField(fieldName);
            string type = field == null ? "" : field["TypeAsString"] ?? "";
            if (value != null && (type.StartsWith("Lookup") || type.StartsWith("User")))
            {
                int separator = value.IndexOf(";#", StringComparison.Ordinal);
                if (separator >= 0) value = lookupId ? value.Substring(0, separator) : value.Substring(separator + 2);
            }
            return value;
        }

        static int Compare(string a, string b)
        {
            double x, y;
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                return x.CompareTo(y);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
