// Stand-in for a SharePoint server, which can't be had here: the REST (_api) answers about lists
// that the project's list, field and item caches read (the web's lists and regional settings, a
// list with its root folder, its fields, content types and items, an item's values as text, the
// files and folders of a folder), and the updates they send: POST with "X-HTTP-Method: MERGE", the
// form digest in X-RequestDigest and an Atom entry of d: properties, to a list (its settings) or to
// an item (its field values). Updates change the loaded data, all or nothing, and are kept in
// SharePoint's own text forms: "7;#Alice Adams" for users and lookups (ids resolved against the
// site's users and the lookup list), "Label|guid" for terms (";"-joined), ";#a;#b;#" for several
// choices, "1"/"0" for yes/no, ISO dates in UTC. An item update stamps Modified and Editor unless
// it sets them, and keeps the former values as a version when the list keeps versions.
// A library's root folder also holds its "Forms" folder, which is no list item.
// Not applied: $select (every property is answered) and the web's time zone (dates are answered as
// stored, in UTC). $filter takes "Name eq 'text'" or "Name eq number", joined by "and".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public partial class SharePointStandIn
    {
        /// <summary>
        /// Answers the list, field, item and folder routes of the _api surface: each route resolves
        /// its list (and item) from the route's guid and id through FindList and FindItem, reads
        /// are built into Atom entries and feeds by ListEntry, FieldEntry and ItemEntry, and a POST
        /// passes CheckMerge before its properties are converted by StoredValue and applied to the
        /// loaded list or item only once every property has converted.
        /// </summary>
        const string ListPath = "/_api/web/lists\\(guid'(?<list>[^']*)'\\)";
        const string ItemPath = ListPath + "/items\\((?<id>[^)]*)\\)";
        static readonly XNamespace AtomNs = "http://www.w3.org/2005/Atom";

        [Route("GET", "/_api/web/lists/?")]
        Reply RestLists(Req r)
        {
            return Atom.Answer(r, Atom.Feed(r, "Web/Lists", r.Web.Lists.Select(l => ListEntry(r, l, false))));
        }

        /// <summary>A list; with $expand=RootFolder its root folder inline.</summary>
        [Route("GET", ListPath + "/?")]
        Reply RestList(Req r)
        {
            SPList list;
            Reply error = FindList(r, out list);
            if (error != null) return error;
            return Atom.Answer(r, ListEntry(r, list, Expands(r, "RootFolder")));
        }

        /// <summary>MERGE of list settings; only settable SP.List properties are taken.</summary>
        [Route("POST", ListPath + "/?")]
        Reply RestUpdateList(Req r)
        {
            SPList list;
            Reply error = FindList(r, out list) ?? CheckMerge(r, "SP.List");
            if (error != null) return error;
            Dictionary<string, string> changes = new Dictionary<string, string>();
            foreach (XElement p in MergeProperties(r))
            {
                string name = p.Name.LocalName, text = p.Value.Trim();
                if (ListTexts.Contains(name, StringComparer.OrdinalIgnoreCase)) changes[name] = p.Value;
                else if (ListBooleans.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    bool b;
                    if (!TryBoolean(text, out b)) return Unconvertible(text, "Edm.Boolean");
                    changes[name] = b ? "true" : "false";
                }
                else if (ListNumbers.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    int n;
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0) return Unconvertible(text, "Edm.Int32");
                    changes[name] = n.ToString(CultureInfo.InvariantCulture);
                }
                else return NoProperty(name, "SP.List");
            }
            foreach (KeyValuePair<string, string> c in changes) list[c.Key] = c.Value;
            return Reply.Text(204, "text/plain", "");
        }

        /// <summary>
        /// Only these settings can be changed here; SharePoint also lets a MERGE set further
        /// SP.List properties, such as EnableAttachments or OnQuickLaunch, which this stub refuses
        /// with the unknown-property error.
        /// </summary>
        static readonly string[] ListTexts = { "Title", "Description" };
        static readonly string[] ListBooleans = { "ForceCheckout", "NoCrawl", "EnableModeration", "ContentTypesEnabled", "EnableVersioning",
            "EnableMinorVersions", "EnableFolderCreation", "DisableGridEditing", "Hidden" };
        static readonly string[] ListNumbers = { "MajorVersionLimit", "MajorWithMinorVersionsLimit" };

        [Route("GET", ListPath + "/fields")]
        Reply RestFields(Req r)
        {
            SPList list;
            Reply error = FindList(r, out list);
            if (error != null) return error;
            return Atom.Answer(r, Atom.Feed(r, ListHref(list) + "/Fields", list.Fields.Select(f => FieldEntry(r, list, f))));
        }

        [Route("GET", ListPath + "/contenttypes")]
        Reply RestListContentTypes(Req r)
        {
            SPList list;
            Reply error = FindList(r, out list);
            if (error != null) return error;
            return Atom.Answer(r, Atom.Feed(r, ListHref(list) + "/ContentTypes", list.ContentTypes.Select(ct =>
                Atom.Entry(r, "SP.ContentType", ListHref(list) + "/ContentTypes('" + ct["Id"] + "')",
                    new[] { Atom.Complex("Id", "SP.ContentTypeId", Atom.P("StringValue", ct["Id"])) }
                    .Concat(Atom.Props(ct, "Name", "Description", "Group", "Hidden:Boolean"))))));
        }

        /// <summary>Items by ID, with $filter, $top and $skiptoken=Paged=TRUE&amp;p_ID=n; a link rel="next" names the next page.</summary>
        [Route("GET", ListPath + "/items/?")]
        Reply RestItems(Req r)
        {
            SPList list;
            Reply error = FindList(r, out list);
            if (error != null) return error;
            IEnumerable<Item> items = list.Items.OrderBy(i => i.Id);
            string filter = r.Query["$filter"];
            if (!string.IsNullOrWhiteSpace(filter))
            {
                int end = 0;
                foreach (Match m in Regex.Matches(filter, "\\G\\s*(?<name>\\w+)\\s+eq\\s+(?:'(?<text>(?:[^']|'')*)'|(?<number>-?\\d+))\\s*(?:and(?=\\s)|$)", RegexOptions.IgnoreCase))
                {
                    string name = m.Groups["name"].Value;
                    string value = m.Groups["text"].Success ? m.Groups["text"].Value.Replace("''", "'") : m.Groups["number"].Value;
                    items = items.Where(i => Matches(i, name, value)).ToList();
                    end = m.Index + m.Length;
                }
                if (end < filter.Length) return Reply.Error(400, "Microsoft.SharePoint.SPException", "The expression \"" + filter + "\" is not supported.");
            }
            Match skip = Regex.Match(r.Query["$skiptoken"] ?? "", "p_ID=(\\d+)", RegexOptions.IgnoreCase);
            if (skip.Success) items = items.Where(i => i.Id > int.Parse(skip.Groups[1].Value));
            int top = ParseInt(r.Query["$top"], PageSize);
            Item[] all = items.ToArray(), page = all.Take(top).ToArray();
            XElement feed = Atom.Feed(r, ListHref(list) + "/Items", page.Select(i => ItemEntry(r, i)));
            if (all.Length > page.Length)
                feed.Add(new XElement("link", new XAttribute("rel", "next"), new XAttribute("href", Atom.ApiBase(r) + ListHref(list)
                    + "/Items?%24skiptoken=Paged%3dTRUE%26p_ID%3d" + page.Last().Id + "&%24top=" + top)));
            return Atom.Answer(r, feed);
        }

        /// <summary>One item: every field value by its entity property name, with FileRef, FileLeafRef,
        /// FileDirRef and FileSystemObjectType.</summary>
        [Route("GET", ItemPath + "/?")]
        Reply RestItem(Req r)
        {
            Item item;
            Reply error = FindItem(r, out item);
            if (error != null) return error;
            return Atom.Answer(r, WithExportValues(r, item, ItemEntry(r, item)));
        }

        /// <summary>An item's values as text, named as SharePoint names them there ("_" written "_x005f_").</summary>
        [Route("GET", ItemPath + "/fieldvaluesastext")]
        Reply RestItemText(Req r)
        {
            Item item;
            Reply error = FindItem(r, out item);
            if (error != null) return error;
            return Atom.Answer(r, Atom.Entry(r, "SP.FieldStringValues", ListHref(item.List) + "/Items(" + item.Id + ")/FieldValuesAsText",
                item.List.Fields.Select(f => Atom.P(f["InternalName"].Replace("_", "_x005f_"), ValueAsText(item, f)))));
        }

        /// <summary>MERGE of an item's field values.</summary>
        [Route("POST", ItemPath + "/?")]
        Reply RestUpdateItem(Req r)
        {
            Item item;
            Reply error = FindItem(r, out item) ?? CheckMerge(r, EntityTypeName(item == null ? null : item.List));
            if (error != null) return error;
            SPList list = item.List;
            Dictionary<string, string> changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement p in MergeProperties(r))
            {
                string name = p.Name.LocalName;
                Field field = list.Fields.FirstOrDefault(f => PropertyName(f) == name);
                if (name == "ContentTypeId")
                {
                    if (!list.ContentTypes.Any(ct => Entity.Same(ct["Id"], p.Value))) return Reply.Error(400, "System.ArgumentException", "The content type " + p.Value + " is not in the list.");
                    changes[name] = p.Value;
                    continue;
                }
                if (field == null) return NoProperty(name, EntityTypeName(list));
                string value;
                error = StoredValue(r, field, p, out value);
                if (error != null) return error;
                changes[field["InternalName"]] = value;
            }
            string leaf;
            if (changes.TryGetValue("FileLeafRef", out leaf))
            {
                if (string.IsNullOrWhiteSpace(leaf) || leaf.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|', '#', '%' }) >= 0)
                    return Reply.Error(400, "Microsoft.SharePoint.SPException", "The file name \"" + leaf + "\" is not valid.");
                if (list.Items.Any(i => i != item && i["FileDirRef"] == item["FileDirRef"] && Entity.Same(i["FileLeafRef"], leaf)))
                    return Reply.Error(400, "Microsoft.SharePoint.SPException", "A file or folder with the name " + leaf + " already exists.");
            }

            // Each update here adds a whole major version: EnableMinorVersions and
            // MajorVersionLimit are not read, whereas SharePoint makes a minor version when minor
            // versions are on and drops the oldest versions past the limit.
            if (list.Bool("EnableVersioning"))
            {
                Entity version = new Entity { Owner = item };
                foreach (KeyValuePair<string, string> v in item.P) version[v.Key] = v.Value;
                version["VersionLabel"] = item["_UIVersionString"];
                item.Versions.Add(version);
                double label;
                double.TryParse(item["_UIVersionString"], NumberStyles.Float, CultureInfo.InvariantCulture, out label);
                item["_UIVersionString"] = ((int)label + 1) + ".0";
            }
            foreach (KeyValuePair<string, string> c in changes)
                if (c.Key != "FileLeafRef") item[c.Key] = c.Value;
            if (leaf != null) Rename(item, leaf);
            if (!changes.ContainsKey("Modified")) item["Modified"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            Principal user = CurrentUser(r);
            if (!changes.ContainsKey("Editor") && user != null) item["Editor"] = user.Id + ";#" + user.Title;
            return Reply.Text(204, "text/plain", "");
        }

        /// <summary>The files or the sub-folders of a folder; with $expand=ListItemAllFields each with its
        /// list item inline. A library's root folder also holds the "Forms" folder, which has no item.</summary>
        [Route("GET", "/_api/web/getfolderbyserverrelativeurl\\('(?<url>.*)'\\)/(?<kind>files|folders)")]
        Reply RestFolderContents(Req r)
        {
            string url = r.Match.Groups["url"].Value.Replace("''", "'");
            if (!url.StartsWith("/")) url = r.Web.Url.TrimEnd('/') + "/" + url;
            url = url.TrimEnd('/');
            bool folders = r.Match.Groups["kind"].Value.Equals("folders", StringComparison.OrdinalIgnoreCase);
            bool expand = Expands(r, "ListItemAllFields");
            string href = "Web/GetFolderByServerRelativeUrl('" + url.Replace("'", "''") + "')/" + (folders ? "Folders" : "Files");
            foreach (SPList list in r.Web.Lists)
            {
                bool root = url.Equals(list.RootFolderUrl, StringComparison.OrdinalIgnoreCase);
                if (!root && !list.Items.Any(i => i.IsFolder && url.Equals(i["FileRef"], StringComparison.OrdinalIgnoreCase))) continue;
                string folderUrl = root ? list.RootFolderUrl : list.Items.First(i => i.IsFolder && url.Equals(i["FileRef"], StringComparison.OrdinalIgnoreCase))["FileRef"];
                List<XElement> entries = list.Items.Where(i => i["FileDirRef"] == folderUrl && i.IsFolder == folders)
                    .Select(i => FileOrFolderEntry(r, folders, i["FileRef"], i, expand)).ToList();
                if (folders && root && list.Int("BaseType") == 1)
                    entries.Insert(0, FileOrFolderEntry(r, true, folderUrl + "/Forms", null, expand));
                return Atom.Answer(r, Atom.Feed(r, href, entries));
            }
            return Reply.Error(404, "System.IO.FileNotFoundException", "File Not Found: " + url);
        }

        /// <summary>The web's regional settings: its locale (LocaleId, else its Language) and that locale's separators.</summary>
        [Route("GET", "/_api/web/regionalsettings/?")]
        Reply RestRegionalSettings(Req r)
        {
            int localeId = WebLocale(r.Web);
            NumberFormatInfo numbers = new CultureInfo(localeId).NumberFormat;
            // SharePoint's SP.RegionalSettings carries many more properties, such as the time
            // zone, calendar type and date format; only these four are answered.
            return Atom.Answer(r, Atom.Entry(r, "SP.RegionalSettings", "Web/RegionalSettings", new[]
            {
                Atom.P("LocaleId", localeId),
                Atom.P("DecimalSeparator", numbers.NumberDecimalSeparator),
                Atom.P("ThousandSeparator", numbers.NumberGroupSeparator),
                Atom.P("Time24", r.Web.Bool("Time24")),
            }));
        }

        // ---- entries ----

        XElement ListEntry(Req r, SPList list, bool withRootFolder)
        {
            XElement entry = Atom.Entry(r, "SP.List", ListHref(list), Atom.Props(list, "Id:Guid", "Title", "Description", "BaseTemplate:Int32",
                "BaseType:Int32", "Hidden:Boolean", "ForceCheckout:Boolean", "EnableVersioning:Boolean", "EnableMinorVersions:Boolean",
                "MajorVersionLimit:Int32", "MajorWithMinorVersionsLimit:Int32", "EnableModeration:Boolean", "ContentTypesEnabled:Boolean",
                "EnableFolderCreation:Boolean", "NoCrawl:Boolean", "DisableGridEditing:Boolean", "Created:DateTime")
                .Concat(new[]
                {
                    Atom.P("ItemCount", list.Items.Count),
                    Atom.P("EntityTypeName", EntityTypeName(list).Substring("SP.Data.".Length)),
                    Atom.P("ListItemEntityTypeFullName", EntityTypeName(list)),
                    Atom.P("ParentWebUrl", list.Web.Url),
                }));
            if (withRootFolder)
                entry.Element("content").AddBeforeSelf(Inline("RootFolder", ListHref(list) + "/RootFolder",
                    FolderItemEntry(r, list.RootFolderUrl, list.Items.Count(i => i["FileDirRef"] == list.RootFolderUrl))));
            return entry;
        }

        XElement FolderItemEntry(Req r, string url, int itemCount)
        {
            return Atom.Entry(r, "SP.Folder", "Web/GetFolderByServerRelativeUrl('" + url.Replace("'", "''") + "')", new[]
            {
                Atom.P("Exists", true),
                Atom.P("ItemCount", itemCount),
                Atom.P("Name", url.Substring(url.LastIndexOf('/') + 1)),
                Atom.P("ServerRelativeUrl", url),
            });
        }

        XElement FileOrFolderEntry(Req r, bool folder, string url, Item item, bool expand)
        {
            string href = "Web/GetFolderByServerRelativeUrl('" + url.Replace("'", "''") + "')";
            XElement entry;
            if (folder)
                entry = FolderItemEntry(r, url, item == null ? 0 : item.List.Items.Count(i => i["FileDirRef"] == url));
            else
            {
                href = "Web/GetFileByServerRelativeUrl('" + url.Replace("'", "''") + "')";
                // SharePoint's SP.File also carries properties such as CheckOutType, MajorVersion
                // and MinorVersion; only these six are answered here.
                entry = Atom.Entry(r, "SP.File", href, new[]
                {
                    Atom.P("Exists", true),
                    Atom.P("Length", item.Long("File_x0020_Size")),
                    Atom.P("Name", item["FileLeafRef"]),
                    Atom.P("ServerRelativeUrl", url),
                    Atom.P("TimeLastModified", item["Modified"], "Edm.DateTime"),
                    Atom.P("UIVersionLabel", item["_UIVersionString"]),
                });
            }
            if (expand)
                entry.Element("content").AddBeforeSelf(Inline("ListItemAllFields", href + "/ListItemAllFields", item == null ? null : ItemEntry(r, item)));
            return entry;
        }

        XElement FieldEntry(Req r, SPList list, Field f)
        {
            string type = f["TypeAsString"] ?? "Text";
            List<XElement> props = Atom.Props(f, "Id:Guid", "InternalName", "Title", "TypeAsString", "FieldTypeKind:Int32",
                "Hidden:Boolean", "ReadOnlyField:Boolean", "Required:Boolean", "Description", "Group").ToList();
            props.Add(Atom.P("StaticName", f["InternalName"]));
            props.Add(Atom.P("EntityPropertyName", EntityPropertyName(f)));
            string spType = "SP.Field";
            if (f.Choices.Count > 0 || type == "Choice" || type == "MultiChoice")
            {
                spType = type == "MultiChoice" ? "SP.FieldMultiChoice" : "SP.FieldChoice";
                props.Add(new XElement(Atom.D + "Choices", new XAttribute(Atom.M + "type", "Collection(Edm.String)"),
                    f.Choices.Select(c => new XElement(Atom.D + "element", c))));
            }
            if (type == "Number") { spType = "SP.FieldNumber"; props.Add(Atom.P("ShowAsPercentage", f.Bool("ShowAsPercentage"))); }
            if (type == "Currency") { spType = "SP.FieldCurrency"; props.Add(Atom.P("CurrencyLocaleId", f.Int("CurrencyLocaleId", WebLocale(list.Web)))); }
            if (type == "DateTime")
            {
                spType = "SP.FieldDateTime";
                props.Add(Atom.P("DisplayFormat", Entity.Same(f["DisplayFormat"], "DateOnly") ? 0 : 1));
            }
            if (IsLookup(f))
            {
                bool user = IsUser(f);
                spType = user ? "SP.FieldUser" : "SP.FieldLookup";
                Web root = list.Web.Site.RootWeb;
                SPList userInfo = root.Lists.FirstOrDefault(l => l.Int("BaseTemplate") == 112);
                props.Add(Atom.P("LookupList", f["LookupList"] ?? (user && userInfo != null ? "{" + userInfo.Id + "}" : "")));
                props.Add(Atom.P("LookupField", f["LookupField"] ?? "Title"));
                props.Add(Atom.P("LookupWebId", f["LookupWebId"] != null ? f.Guid("LookupWebId") : user ? root.Id : list.Web.Id));
                props.Add(Atom.P("AllowMultipleValues", IsMulti(f)));
            }
            if (IsTaxonomy(f))
            {
                spType = "SP.Taxonomy.TaxonomyField";
                props.AddRange(Atom.Props(f, "SspId:Guid", "TermSetId:Guid", "IsKeyword:Boolean", "TextField:Guid"));
                props.Add(Atom.P("AllowMultipleValues", IsMulti(f)));
            }
            return Atom.Entry(r, spType, ListHref(list) + "/Fields(guid'" + f.Guid("Id") + "')", props);
        }

        XElement ItemEntry(Req r, Item item)
        {
            SPList list = item.List;
            List<XElement> props = new List<XElement>
            {
                Atom.P("FileSystemObjectType", item.IsFolder ? 1 : 0),
                Atom.P("Id", item.Id),
                Atom.P("ContentTypeId", item["ContentTypeId"]),
                Atom.P("FileRef", item["FileRef"]),
                Atom.P("FileDirRef", item["FileDirRef"]),
                Atom.P("OData__UIVersionString", item["_UIVersionString"]),
            };
            foreach (Field f in list.Fields)
            {
                string name = PropertyName(f), raw = item[f["InternalName"]];
                string type = f["TypeAsString"] ?? "Text";
                if (IsLookup(f))
                {
                    int[] ids = LookupPairs(raw).Select(p => p.Key).ToArray();
                    props.Add(IsMulti(f) ? Collection(name, "Edm.Int32", ids.Select(i => new XElement(Atom.D + "element", i)))
                        : Atom.P(name, ids.Length == 0 ? null : ids[0].ToString(CultureInfo.InvariantCulture), "Edm.Int32"));
                }
                else if (IsTaxonomy(f))
                {
                    XElement[] terms = Terms(raw).Select(t => TermValue("element", t)).ToArray();
                    if (IsMulti(f)) props.Add(Collection(name, "SP.Taxonomy.TaxonomyFieldValue", terms));
                    else if (terms.Length == 0) props.Add(Atom.P(name, null, "SP.Taxonomy.TaxonomyFieldValue"));
                    else props.Add(TermValue(name, Terms(raw)[0]));
                }
                else if (type == "MultiChoice")
                    props.Add(Collection(name, "Edm.String", Choices(raw).Select(c => new XElement(Atom.D + "element", c))));
                else if (type == "Boolean") props.Add(Atom.P(name, raw == null ? null : raw == "1" || Entity.Same(raw, "true") ? "true" : "false", "Edm.Boolean"));
                else if (type == "Number" || type == "Currency") props.Add(Atom.P(name, string.IsNullOrEmpty(raw) ? null : raw, "Edm.Double"));
                else if (type == "Integer" || type == "Counter") props.Add(Atom.P(name, string.IsNullOrEmpty(raw) ? null : raw, "Edm.Int32"));
                else if (type == "DateTime") props.Add(Atom.P(name, string.IsNullOrEmpty(raw) ? null : raw, "Edm.DateTime"));
                else if (type == "URL")
                {
                    string[] parts = (raw ?? "").Split(new[] { ", " }, 2, StringSplitOptions.None);
                    props.Add(raw == null ? Atom.P(name, null, "SP.FieldUrlValue") : Atom.Complex(name, "SP.FieldUrlValue",
                        Atom.P("Description", parts.Length > 1 ? parts[1] : parts[0]), Atom.P("Url", parts[0])));
                }
                else props.Add(Atom.P(name, raw));
            }
            return Atom.Entry(r, EntityTypeName(list), ListHref(list) + "/Items(" + item.Id + ")", props);
        }

        static XElement Collection(string name, string type, IEnumerable<XElement> elements)
        {
            return new XElement(Atom.D + name, new XAttribute(Atom.M + "type", "Collection(" + type + ")"), elements);
        }

        static XElement TermValue(string name, string[] term)
        {
            // WssId is always -1 here, whereas SharePoint answers the id of the term's entry in
            // the site's hidden taxonomy list once the term has been used there.
            return Atom.Complex(name, "SP.Taxonomy.TaxonomyFieldValue", Atom.P("Label", term[0]), Atom.P("TermGuid", term[1]), Atom.P("WssId", -1));
        }

        /// <summary>A link to a related entity with the entity inline (an empty m:inline when there is none).</summary>
        static XElement Inline(string name, string href, XElement entry)
        {
            return new XElement("link", new XAttribute("rel", "http://schemas.microsoft.com/ado/2007/08/dataservices/related/" + name),
                new XAttribute("type", "application/atom+xml;type=entry"), new XAttribute("title", name), new XAttribute("href", href),
                new XElement(Atom.M + "inline", entry));
        }

        // ---- values ----

        /// <summary>The text SharePoint shows for a value: names of users and lookups, labels of terms,
        /// Yes/No, dates and numbers in the web's locale, percentages and currencies as such.</summary>
        string ValueAsText(Item item, Field f)
        {
            string raw = item[f["InternalName"]];
            if (string.IsNullOrEmpty(raw)) return "";
            string type = f["TypeAsString"] ?? "Text";
            CultureInfo culture = new CultureInfo(WebLocale(item.List.Web));
            if (IsLookup(f)) return string.Join("; ", LookupPairs(raw).Select(p => p.Value));
            if (IsTaxonomy(f)) return string.Join("; ", Terms(raw).Select(t => t[0]));
            if (type == "MultiChoice") return string.Join("; ", Choices(raw));
            // Yes and No are answered in English whatever the web's locale, whereas SharePoint
            // gives them in the web's language.
            if (type == "Boolean") return raw == "1" || Entity.Same(raw, "true") ? "Yes" : "No";
            DateTime date;
            if (type == "DateTime" && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                return date.ToString(Entity.Same(f["DisplayFormat"], "DateOnly") ? "d" : "g", culture);
            double number;
            if ((type == "Number" || type == "Currency") && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                if (type == "Currency") return number.ToString("C", new CultureInfo(f.Int("CurrencyLocaleId", culture.LCID)));
                return f.Bool("ShowAsPercentage") ? (number * 100).ToString("0.##", culture) + " %" : number.ToString(culture);
            }
            return raw;
        }

        /// <summary>An item property of a MERGE turned into the stored text of the field, or the error to answer.</summary>
        Reply StoredValue(Req r, Field f, XElement p, out string value)
        {
            value = null;
            if ((string)p.Attribute(Atom.M + "null") == "true") return null;
            string type = f["TypeAsString"] ?? "Text", text = p.Value.Trim();
            List<XElement> elements = p.Elements(Atom.D + "element").ToList();
            if (IsLookup(f))
            {
                List<string> pairs = new List<string>();
                foreach (string idText in elements.Count > 0 ? elements.Select(e => e.Value.Trim()) : new[] { text })
                {
                    int id;
                    if (!int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return Unconvertible(idText, "Edm.Int32");
                    string shown = LookupText(r, f, id);
                    if (shown == null) return Reply.Error(400, "Microsoft.SharePoint.SPException", "The lookup value " + id + " of " + f["InternalName"] + " does not exist.");
                    pairs.Add(id + ";#" + shown);
                }
                value = pairs.Count == 0 ? null : string.Join(";#", pairs);
                return null;
            }
            if (IsTaxonomy(f))
            {
                List<string> terms = new List<string>();
                foreach (XElement term in elements.Count > 0 ? elements : new List<XElement> { p })
                {
                    string label = (string)term.Element(Atom.D + "Label"), guidText = (string)term.Element(Atom.D + "TermGuid");
                    Guid guid;
                    if (!Guid.TryParse(guidText, out guid) || !Data.AllTerms.Any(t => t.Id == guid))
                        return Reply.Error(400, "System.ArgumentException", "The term " + guidText + " of " + f["InternalName"] + " does not exist.");
                    terms.Add((label ?? Data.AllTerms.First(t => t.Id == guid).Name) + "|" + guid);
                }
                value = terms.Count == 0 ? null : string.Join(";", terms);
                return null;
            }
            if (type == "MultiChoice") { value = elements.Count == 0 ? null : ";#" + string.Join(";#", elements.Select(e => e.Value)) + ";#"; return null; }
            if (type == "Boolean")
            {
                bool b;
                if (!TryBoolean(text, out b)) return Unconvertible(text, "Edm.Boolean");
                value = b ? "1" : "0";
                return null;
            }
            if (type == "Number" || type == "Currency")
            {
                double d;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return Unconvertible(text, "Edm.Double");
                value = d.ToString("R", CultureInfo.InvariantCulture);
                return null;
            }
            if (type == "Integer")
            {
                int n;
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return Unconvertible(text, "Edm.Int32");
                value = n.ToString(CultureInfo.InvariantCulture);
                return null;
            }
            if (type == "DateTime")
            {
                DateTime date;
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                    return Unconvertible(text, "Edm.DateTime");
                value = date.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                return null;
            }
            if (type == "URL")
            {
                string url = (string)p.Element(Atom.D + "Url"), description = (string)p.Element(Atom.D + "Description");
                value = string.IsNullOrEmpty(url) ? null : url + ", " + (string.IsNullOrEmpty(description) ? url : description);
                return null;
            }
            value = p.Value;
            return null;
        }

        /// <summary>What a lookup id shows: the site user's title for a user field, else the lookup list
        /// item's LookupField value; null when there is no such user or item.</summary>
        string LookupText(Req r, Field f, int id)
        {
            if (IsUser(f))
            {
                Principal user = r.Web.Site.Users.FirstOrDefault(u => u.Id == id);
                return user == null ? null : user.Title;
            }
            Guid listId;
            SPList target = Guid.TryParse(f["LookupList"], out listId) ? Data.FindList(listId) : null;
            Item item = target == null ? null : target.Items.FirstOrDefault(i => i.Id == id);
            return item == null ? null : item[f["LookupField"] ?? "Title"] ?? "";
        }

        /// <summary>Renames a file or folder; a folder's contents move with it.</summary>
        static void Rename(Item item, string leaf)
        {
            string oldUrl = item["FileRef"], newUrl = item["FileDirRef"] + "/" + leaf;
            item["FileLeafRef"] = leaf;
            item["FileRef"] = newUrl;
            if (!item.IsFolder) return;
            foreach (Item inside in item.List.Items.Where(i => i["FileRef"].StartsWith(oldUrl + "/", StringComparison.OrdinalIgnoreCase)))
            {
                inside["FileDirRef"] = newUrl + inside["FileDirRef"].Substring(oldUrl.Length);
                inside["FileRef"] = newUrl + inside["FileRef"].Substring(oldUrl.Length);
            }
        }

        /// <summary>"1;#A;#2;#B" as (1, A), (2, B).</summary>
        static List<KeyValuePair<int, string>> LookupPairs(string raw)
        {
            List<KeyValuePair<int, string>> pairs = new List<KeyValuePair<int, string>>();
            string[] parts = (raw ?? "").Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i += 2)
            {
                int id;
                if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    pairs.Add(new KeyValuePair<int, string>(id, i + 1 < parts.Length ? parts[i + 1] : ""));
            }
            return pairs;
        }

        /// <summary>"A|guid;B|guid" as { A, guid }, { B, guid }.</summary>
        static List<string[]> Terms(string raw)
        {
            return (raw ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Split('|')).Where(t => t.Length == 2).ToList();
        }

        static string[] Choices(string raw)
        {
            return (raw ?? "").Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
        }

        static bool Matches(Item item, string name, string value)
        {
            string raw = item[name];
            if (raw == null && name.Equals("Id", StringComparison.OrdinalIgnoreCase)) raw = item["ID"];
            if (raw == null) return false;
            return string.Equals(raw, value, StringComparison.OrdinalIgnoreCase)
                || LookupPairs(raw).Any(p => string.Equals(p.Value, value, StringComparison.OrdinalIgnoreCase));
        }

        // ---- names and checks ----

        static bool IsLookup(Field f) { int kind = f.Int("FieldTypeKind"); return kind == 7 || kind == 20 || (f["TypeAsString"] ?? "").StartsWith("Lookup") || (f["TypeAsString"] ?? "").StartsWith("User"); }
        static bool IsUser(Field f) { return f.Int("FieldTypeKind") == 20 || (f["TypeAsString"] ?? "").StartsWith("User"); }
        static bool IsTaxonomy(Field f) { return (f["TypeAsString"] ?? "").StartsWith("TaxonomyFieldType"); }
        static bool IsMulti(Field f) { return (f["TypeAsString"] ?? "").EndsWith("Multi") || f.Bool("AllowMultipleValues"); }

        /// <summary>SharePoint's entity property name: the internal name, "OData_" before a leading "_".</summary>
        static string EntityPropertyName(Field f)
        {
            string name = f["InternalName"];
            return name.StartsWith("_") ? "OData_" + name : name;
        }

        /// <summary>The property an item's value is answered and updated under; lookups and users by id.</summary>
        static string PropertyName(Field f)
        {
            return EntityPropertyName(f) + (IsLookup(f) ? "Id" : "");
        }

        /// <summary>"SP.Data.Shared_x0020_DocumentsItem", "SP.Data.DepartmentsListItem": the root folder's name, encoded.</summary>
        static string EntityTypeName(SPList list)
        {
            if (list == null) return null;
            string folder = list.RootFolderUrl.Substring(list.RootFolderUrl.LastIndexOf('/') + 1);
            return "SP.Data." + XmlConvert.EncodeName(folder) + (list.Int("BaseType") == 1 ? "Item" : "ListItem");
        }

        static string ListHref(SPList list) { return "Web/Lists(guid'" + list.Id + "')"; }

        static int WebLocale(Web web) { return web.Int("LocaleId", web.Int("Language", 1033)); }

        static bool Expands(Req r, string name)
        {
            return (r.Query["$expand"] ?? "").Split(',').Any(e => e.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        static bool TryBoolean(string text, out bool value)
        {
            value = text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            return value || text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        Reply FindList(Req r, out SPList list)
        {
            Guid id;
            list = Guid.TryParse(r.Match.Groups["list"].Value, out id) ? r.Web.Lists.FirstOrDefault(l => l.Id == id) : null;
            return list != null ? null : Reply.Error(404, "System.ArgumentException", "List '" + r.Match.Groups["list"].Value + "' does not exist at site with URL '" + r.AbsoluteUrl(r.Web.Url) + "'.");
        }

        Reply FindItem(Req r, out Item item)
        {
            item = null;
            SPList list;
            Reply error = FindList(r, out list);
            if (error != null) return error;
            int id;
            if (!int.TryParse(r.Match.Groups["id"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                return Reply.Error(400, "Microsoft.SharePoint.Client.InvalidClientQueryException", "The expression \"items(" + r.Match.Groups["id"].Value + ")\" is not valid.");
            item = list.Items.FirstOrDefault(i => i.Id == id);
            return item != null ? null : Reply.Error(404, "System.ArgumentException", "Item does not exist. It may have been deleted by another user.");
        }

        /// <summary>A POST to an entity must say MERGE, carry a form digest of its site, and name the entity's type when it names one.</summary>
        static Reply CheckMerge(Req r, string entityType)
        {
            if (!"MERGE".Equals(r.Headers["X-HTTP-Method"], StringComparison.OrdinalIgnoreCase))
                return Reply.Error(405, "Microsoft.SharePoint.Client.InvalidClientQueryException", "The HTTP method 'POST' cannot be used on this resource; send X-HTTP-Method MERGE.");
            string digest = r.Headers["X-RequestDigest"] ?? "";
            if (digest != FormDigest(r.Web.Site, digest.Substring(digest.IndexOf(',') + 1)))
                return Reply.Error(403, "System.Runtime.InteropServices.COMException",
                    "The security validation for this page is invalid and might be corrupted. Please use your web browser's Back button to try your operation again.");
            XElement body;
            try { body = XElement.Parse(r.Body); }
            catch (XmlException ex) { return Reply.Error(400, "Microsoft.SharePoint.Client.InvalidClientQueryException", "The request body is not an entry: " + ex.Message); }
            XElement category = body.Element(AtomNs + "category");
            string term = category == null ? null : (string)category.Attribute("term");
            if (term != null && term != entityType)
                return Reply.Error(400, "Microsoft.SharePoint.Client.InvalidClientQueryException", "A type named '" + term + "' could not be resolved by the model; the entity is " + entityType + ".");
            return null;
        }

        static IEnumerable<XElement> MergeProperties(Req r)
        {
            XElement properties = XElement.Parse(r.Body).Descendants(Atom.M + "properties").FirstOrDefault();
            return properties == null ? Enumerable.Empty<XElement>() : properties.Elements();
        }

        static Reply NoProperty(string name, string type)
        {
            return Reply.Error(400, "Microsoft.SharePoint.Client.InvalidClientQueryException", "The property '" + name + "' does not exist on type '" + type + "'. Make sure to only use property names that are defined by the type.");
        }

        static Reply Unconvertible(string text, string type)
        {
            return Reply.Error(400, "Microsoft.SharePoint.Client.InvalidClientQueryException", "Cannot convert the literal '" + text + "' to the expected type '" + type + "'.");
        }
    }
}
