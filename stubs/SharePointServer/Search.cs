// Stand-in for a SharePoint server, which can't be had here: the people search (_api/search/query)
// that the project's OneDrive user walk reads. Every directory user is a person found, sorted by
// account name descending and paged by startrow and rowlimit; the query text and the selected
// properties are not applied: each row carries AccountName (the login), UserName (the login after
// its last '|'), SipAddress (the e-mail) and UserProfile_GUID as Key/Value cells.
using System;
using System.Linq;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public partial class SharePointStandIn
    {
        [Route("GET", "/_api/search/query")]
        Reply SearchQuery(Req r)
        {
            Principal[] people = Data.Directory.OrderByDescending(u => u.LoginName, StringComparer.OrdinalIgnoreCase).ToArray();
            Principal[] page = people.Skip(ParseInt(r.Query["startrow"], 0)).Take(ParseInt(r.Query["rowlimit"], 10)).ToArray();
            XElement rows = new XElement(Atom.D + "results", page.Select(u => new XElement(Atom.D + "element",
                new XElement(Atom.D + "Cells", new XElement(Atom.D + "results",
                    Cell("AccountName", u.LoginName), Cell("UserName", u.TrimmedLogin),
                    Cell("SipAddress", u.Email), Cell("UserProfile_GUID", u["UserProfile_GUID"]))))));
            return Atom.Answer(r, new XElement(Atom.D + "query", new XElement(Atom.D + "PrimaryQueryResult",
                new XElement(Atom.D + "RelevantResults", new XElement(Atom.D + "Table",
                    Atom.P("RowCount", page.Length), Atom.P("TotalRows", people.Length), new XElement(Atom.D + "Rows", rows))))));
        }

        static XElement Cell(string key, string value)
        {
            return new XElement(Atom.D + "element", Atom.P("Key", key), Atom.P("Value", value ?? ""), Atom.P("ValueType", "Edm.String"));
        }
    }
}
