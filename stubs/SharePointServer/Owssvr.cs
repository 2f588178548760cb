// Stand-in for a SharePoint server, which can't be had here: the URL protocol's ExportList command
// (GET {web}/_vti_bin/owssvr.dll?Cmd=ExportList&List=...), the list's schema from the data file: a
// List element as SPList.SchemaXml gives it (ID in braces, Title, Name, BaseType, ServerTemplate,
// RootFolder, ItemCount) with its Fields. The list is named by its id, or by the URL of its root
// folder or of anything below it. The schema is answered inside an outer ListSchema element: the
// collator (004) reads it as "*/List".
using System;
using System.Linq;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public partial class SharePointStandIn
    {
        [Route("GET", "/_vti_bin/owssvr\\.dll")]
        Reply Owssvr(Req r)
        {
            string cmd = r.Query["Cmd"] ?? "";
            if (!cmd.Equals("ExportList", StringComparison.OrdinalIgnoreCase))
                return Reply.Error(400, "System.ArgumentException", "The stand-in's owssvr.dll does not know Cmd=" + cmd);
            string name = r.Query["List"] ?? "";
            Guid id;
            SPList list = Guid.TryParse(name.Trim('{', '}'), out id)
                ? r.Web.Lists.FirstOrDefault(l => l.Id == id)
                : r.Web.Lists.FirstOrDefault(l => name.TrimEnd('/').Equals(l.RootFolderUrl, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(l.RootFolderUrl + "/", StringComparison.OrdinalIgnoreCase));
            if (list == null) return Reply.Error(404, "System.IO.FileNotFoundException", "List does not exist: " + name);

            XElement schema = new XElement("List",
                new XAttribute("ID", list.Id.ToString("B").ToUpperInvariant()),
                new XAttribute("Title", list.Title),
                new XAttribute("Name", list.Id.ToString("B").ToUpperInvariant()),
                new XAttribute("Description", list["Description"] ?? ""),
                new XAttribute("BaseType", list.Int("BaseType")),
                new XAttribute("ServerTemplate", list.Int("BaseTemplate")),
                new XAttribute("RootFolder", list.RootFolderUrl),
                new XAttribute("ItemCount", list.Items.Count),
                new XElement("Fields", list.Fields.Select(f => new XElement("Field",
                    new XAttribute("ID", f.Guid("Id").ToString("B")),
                    new XAttribute("Name", f["InternalName"] ?? ""),
                    new XAttribute("StaticName", f["InternalName"] ?? ""),
                    new XAttribute("DisplayName", f["Title"] ?? ""),
                    new XAttribute("Type", f["TypeAsString"] ?? ""),
                    new XAttribute("Hidden", f.Bool("Hidden") ? "TRUE" : "FALSE"),
                    new XAttribute("ReadOnly", f.Bool("ReadOnlyField") ? "TRUE" : "FALSE"),
                    new XAttribute("Required", f.Bool("Required") ? "TRUE" : "FALSE")))));
            return Reply.Xml(new XElement("ListSchema", schema), "text/xml");
        }
    }
}
