// Stand-in for a SharePoint server, which can't be had here: the Lists web service
// (POST {web}/_vti_bin/lists.asmx, SOAP 1.1 document/literal, namespace
// http://schemas.microsoft.com/sharepoint/soap/), GetVersionCollection, answered from the item's
// versions (see RestExport.cs, ItemVersions):
//
//   <GetVersionCollectionResult><Versions>
//     <Version {field}="value of that version" Modified="..." Editor="..."/>..   newest first
//   </Versions></GetVersionCollectionResult>
//
// The field is named by its internal name or its REST name (OData__UIVersionString); the attribute
// carries the name as asked, and is left out where the version has no value. The list is named by
// its id or title. A list, item or operation that does not exist gives a SOAP fault.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public partial class SharePointStandIn
    {
        static readonly XNamespace ListsSoap = "http://schemas.microsoft.com/sharepoint/soap/";

        [Route("POST", "/_vti_bin/lists\\.asmx")]
        Reply ListsService(Req r)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XElement call = XDocument.Parse(r.Body).Descendants(soap + "Body").Elements().FirstOrDefault();
            XElement result;
            try
            {
                if (call == null || call.Name != ListsSoap + "GetVersionCollection")
                    throw new ArgumentException("The stand-in's Lists web service does not know " + (call == null ? "an empty body" : call.Name.LocalName) + ".");
                result = GetVersionCollection(r, (string)call.Element(ListsSoap + "strlistID"),
                    (string)call.Element(ListsSoap + "strlistItemID"), (string)call.Element(ListsSoap + "strFieldName"));
            }
            catch (Exception ex)
            {
                return Reply.Text(500, "text/xml", new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
                    new XElement(soap + "Body", new XElement(soap + "Fault",
                        new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message)))).ToString(SaveOptions.DisableFormatting));
            }
            return Reply.Xml(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
                new XElement(soap + "Body", new XElement(ListsSoap + call.Name.LocalName + "Response",
                    new XElement(ListsSoap + call.Name.LocalName + "Result", result)))), "text/xml");
        }

        XElement GetVersionCollection(Req r, string listName, string itemId, string fieldName)
        {
            Guid id;
            SPList list = Guid.TryParse((listName ?? "").Trim('{', '}'), out id)
                ? r.Web.Lists.FirstOrDefault(l => l.Id == id)
                : r.Web.Lists.FirstOrDefault(l => l.Title.Equals(listName, StringComparison.OrdinalIgnoreCase));
            if (list == null) throw new ArgumentException("List does not exist: " + listName);
            int number;
            Item item = int.TryParse(itemId, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                ? list.Items.FirstOrDefault(i => i.Id == number) : null;
            if (item == null) throw new ArgumentException("Item does not exist: " + itemId);
            if (string.IsNullOrEmpty(fieldName)) throw new ArgumentException("strFieldName is empty.");
            string internalName = ItemVersions.InternalName(fieldName);

            return new XElement(ListsSoap + "Versions", ItemVersions.NewestFirst(item).Select(v =>
            {
                XElement version = new XElement(ListsSoap + "Version");
                if (v[internalName] != null) version.Add(new XAttribute(fieldName, v[internalName]));
                if (!fieldName.Equals("Modified", StringComparison.OrdinalIgnoreCase)) version.Add(new XAttribute("Modified", v["Modified"] ?? ""));
                if (!fieldName.Equals("Editor", StringComparison.OrdinalIgnoreCase)) version.Add(new XAttribute("Editor", v["Editor"] ?? ""));
                return version;
            }));
        }
    }
}
