// Stand-in for a SharePoint server, which can't be had here: the REST (_api) answers about one list
// item that the list export (004 ListExport) reads beyond the item itself: one version of it by its
// label, and the body of its file; and what it reads in an item entry (RestLists.cs) besides the field
// values (WithExportValues). Also the item versions every export answer is made of (ItemVersions),
// shared with ListsAsmx.cs and ListDataSvc.cs.
//
// Versions: an item's versions are its data file's Version elements (oldest first) and the item
// itself as the current version; a field a Version element does not give keeps the item's value.
// Newest first, as SharePoint lists them. A version entry carries the version's field values under
// their REST names (OData__UIVersionString, File_x005f_x0020_x005f_Size ...) and VersionId,
// VersionLabel, IsCurrentVersion and Created (the time the version was made, its Modified), and, for
// the file of a library, the file version's ServerRelativeUrl (the file's own URL for the current
// version, "{web}/_vti_history/{VersionId}/{file's web-relative URL}" for an earlier one), Size and
// Version (its label), the names ListExport reads them by.
//
// The stand-in holds no file bodies: a file's body (items(n)/GetFile/$value) is answered as its
// item's field values, one element per field under an entry element, named by the field's XML-encoded
// internal name; that is the form ListExport reads a file's metadata in.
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
        const string ExportItemPath = "/_api/web/lists\\(guid'(?<list>[0-9a-f-]{36})'\\)/items\\((?<id>\\d+)\\)";

        [Route("GET", ExportItemPath + "/versions/getbyversionlabel\\(versionlabel'(?<label>[^']*)'\\)")]
        Reply RestItemVersionByLabel(Req r)
        {
            Item item = ExportItem(r);
            if (item == null) return ExportItemNotFound(r);
            Entity version = ItemVersions.NewestFirst(item).FirstOrDefault(v => v["_UIVersionString"] == r.Match.Groups["label"].Value);
            if (version == null) return Reply.Error(404, "System.ArgumentException", "Version " + r.Match.Groups["label"].Value + " does not exist.");
            return Atom.Answer(r, ItemVersions.Entry(r, item, version));
        }

        [Route("GET", ExportItemPath + "/getfile/\\$value")]
        Reply RestItemFileBody(Req r)
        {
            Item item = ExportItem(r);
            if (item == null) return ExportItemNotFound(r);
            XElement entry = new XElement("entry", item.P.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new XElement(XmlConvert.EncodeLocalName(p.Key), p.Value)));
            return Reply.Xml(entry);
        }

        /// <summary>
        /// What an item entry (RestLists.cs, RestItem) carries for the list export besides its field
        /// values: OData__UIVersion, for a library's file its File_x005f_x0020_x005f_Size,
        /// TimeCreated and TimeLastModified, and with $expand=Versions the item's versions inline.
        /// </summary>
        XElement WithExportValues(Req r, Item item, XElement entry)
        {
            XElement properties = entry.Element("content").Element(Atom.M + "properties");
            string[] names = { "OData__UIVersion", "File_x005f_x0020_x005f_Size", "TimeCreated", "TimeLastModified" };
            foreach (XElement p in ItemVersions.Props(item, item).Where(p => names.Contains(p.Name.LocalName)))
                if (properties.Element(p.Name) == null) properties.Add(p);
            if ((r.Query["$expand"] ?? "").Split(',').Any(e => e.Trim().Equals("Versions", StringComparison.OrdinalIgnoreCase)))
            {
                string href = "Web/Lists(guid'" + item.List.Id + "')/Items(" + item.Id + ")/Versions";
                entry.Element("content").AddBeforeSelf(new XElement("link",
                    new XAttribute("rel", "http://schemas.microsoft.com/ado/2007/08/dataservices/related/Versions"),
                    new XAttribute("type", "application/atom+xml;type=feed"), new XAttribute("title", "Versions"), new XAttribute("href", href),
                    new XElement(Atom.M + "inline", Atom.Feed(r, href, ItemVersions.NewestFirst(item).Select(v => ItemVersions.Entry(r, item, v))))));
            }
            return entry;
        }

        /// <summary>The item the route names, in this web's list; null when either is missing.</summary>
        Item ExportItem(Req r)
        {
            Guid listId = new Guid(r.Match.Groups["list"].Value);
            SPList list = r.Web.Lists.FirstOrDefault(l => l.Id == listId);
            int id = int.Parse(r.Match.Groups["id"].Value, CultureInfo.InvariantCulture);
            return list == null ? null : list.Items.FirstOrDefault(i => i.Id == id);
        }

        static Reply ExportItemNotFound(Req r)
        {
            return Reply.Error(404, "System.ArgumentException", "Item does not exist. It may have been deleted by another user.");
        }
    }

    /// <summary>An item's versions and how they are answered.</summary>
    public static class ItemVersions
    {
        /// <summary>
        /// The current version (the item) and the earlier ones, newest first. Each is a new entity:
        /// the item's values overlaid with the version's, and _UIVersionString its label.
        /// </summary>
        public static List<Entity> NewestFirst(Item item)
        {
            List<Entity> versions = new List<Entity>();
            Entity current = new Entity { Owner = item };
            foreach (KeyValuePair<string, string> p in item.P) current[p.Key] = p.Value;
            current["IsCurrentVersion"] = "true";
            versions.Add(current);
            foreach (Entity earlier in Enumerable.Reverse(item.Versions))
            {
                Entity version = new Entity { Owner = item };
                foreach (KeyValuePair<string, string> p in item.P) version[p.Key] = p.Value;
                foreach (KeyValuePair<string, string> p in earlier.P) version[p.Key] = p.Value;
                version["_UIVersionString"] = earlier["VersionLabel"];
                version["IsCurrentVersion"] = "false";
                versions.Add(version);
            }
            return versions;
        }

        /// <summary>"2.1" gives 1025: major times 512 plus minor, as SharePoint numbers versions.</summary>
        public static int VersionId(string label)
        {
            string[] parts = (label ?? "1.0").Split('.');
            int major, minor;
            int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out major);
            int.TryParse(parts.Length > 1 ? parts[1] : "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out minor);
            return major * 512 + minor;
        }

        /// <summary>
        /// A field's name in REST answers: a leading "_" gets "OData_" before it, and the
        /// underscores of an "_xHHHH_" escape become "_x005f_" ("File_x0020_Size" gives
        /// "File_x005f_x0020_x005f_Size").
        /// </summary>
        public static string RestName(string internalName)
        {
            string name = Regex.Replace(internalName, "_x([0-9A-Fa-f]{4})_", "_x005f_x$1_x005f_");
            return name.StartsWith("_") ? "OData_" + name : name;
        }

        /// <summary>The internal name of a field asked for by its REST name or internal name.</summary>
        public static string InternalName(string name)
        {
            if (name.StartsWith("OData_", StringComparison.Ordinal)) name = name.Substring("OData_".Length);
            return name.Replace("_x005f_", "_");
        }

        /// <summary>
        /// An item's (or version's) field values as REST properties, with the computed ones: ID,
        /// FileSystemObjectType, OData__UIVersion, Created (its Modified when the data gives none),
        /// and for a file TimeCreated and TimeLastModified.
        /// </summary>
        public static IEnumerable<XElement> Props(Item item, Entity values)
        {
            string created = values["Created"] ?? (item.Versions.Count > 0 ? item.Versions[0]["Modified"] : values["Modified"]);
            List<XElement> props = new List<XElement>
            {
                Atom.P("ID", item.Id),
                Atom.P("FileSystemObjectType", item.IsFolder ? 1 : 0),
                Atom.P("OData__UIVersion", VersionId(values["_UIVersionString"])),
                Atom.P("Created", created, "Edm.DateTime"),
            };
            if (!item.IsFolder && item.List.Int("BaseType") == 1)
            {
                props.Add(Atom.P("TimeCreated", created, "Edm.DateTime"));
                props.Add(Atom.P("TimeLastModified", values["Modified"], "Edm.DateTime"));
            }
            string[] computed = { "ID", "FSObjType", "Created", "IsCurrentVersion", "VersionLabel" };
            foreach (KeyValuePair<string, string> p in values.P.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (computed.Contains(p.Key, StringComparer.OrdinalIgnoreCase)) continue;
                props.Add(Atom.P(RestName(p.Key), p.Value, p.Key == "Modified" ? "Edm.DateTime" : null));
            }
            return props;
        }

        /// <summary>A version as an SP.ListItemVersion entry.</summary>
        public static XElement Entry(Req r, Item item, Entity version)
        {
            string label = version["_UIVersionString"];
            int versionId = VersionId(label);
            List<XElement> props = new List<XElement>
            {
                Atom.P("VersionId", versionId),
                Atom.P("VersionLabel", label),
                Atom.P("IsCurrentVersion", version.Bool("IsCurrentVersion")),
            };
            props.AddRange(Props(item, version).Where(p => p.Name.LocalName != "Created"));
            props.Add(Atom.P("Created", version["Modified"], "Edm.DateTime"));
            if (!item.IsFolder && item.List.Int("BaseType") == 1)
            {
                string webUrl = item.List.Web.Url.TrimEnd('/');
                string fileUrl = item["FileRef"];
                props.Add(Atom.P("ServerRelativeUrl", version.Bool("IsCurrentVersion") ? fileUrl
                    : webUrl + "/_vti_history/" + versionId + fileUrl.Substring(webUrl.Length)));
                props.Add(Atom.P("Size", version.Long("File_x0020_Size")));
                props.Add(Atom.P("Version", label));
            }
            return Atom.Entry(r, "SP.ListItemVersion",
                "Web/Lists(guid'" + item.List.Id + "')/Items(" + item.Id + ")/Versions(" + versionId + ")", props);
        }
    }
}
