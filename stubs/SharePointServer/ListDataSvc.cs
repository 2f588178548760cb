// Stand-in for a SharePoint server, which can't be had here: the list data service
// (GET {web}/_vti_bin/ListData.svc/{list}), a list's items and folders, every folder level, ordered by
// ID. The list is named by its id (with or without braces) or its entity set name (its title without
// spaces). Each entry carries the item's values as the REST item answers do (ItemVersions.Props).
//
// Two readers read this service differently, and each is answered the way it reads:
//   - the paged walk of the list export (004 ListExport: "//entry", "content/m:properties/d:ID",
//     "//link[@rel='next']" unprefixed): entries in no namespace, PageSize (or $top) a page, and a
//     link rel="next" to the next page ($skiptoken = the last ID answered) while items remain;
//   - a $filter query ("{field} eq '{value}'", value as an OData string literal, compared ignoring
//     case), as the runner resolves lookups with it ("//a:entry/a:content/m:properties/d:ID"): every
//     match, with feed, entry, content and link in the Atom namespace.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public partial class SharePointStandIn
    {
        [Route("GET", "/_vti_bin/listdata\\.svc/(?<set>[^/]+)")]
        Reply ListData(Req r)
        {
            string set = r.Match.Groups["set"].Value;
            Guid id;
            SPList list = Guid.TryParse(set.Trim('{', '}'), out id)
                ? r.Web.Lists.FirstOrDefault(l => l.Id == id)
                : r.Web.Lists.FirstOrDefault(l => l.Title.Replace(" ", "").Equals(set, StringComparison.OrdinalIgnoreCase));
            if (list == null) return Reply.Error(404, "System.ArgumentException", "Resource not found for the segment '" + set + "'.");
            IEnumerable<Item> items = list.Items.OrderBy(i => i.Id);
            string href = "Web/Lists(guid'" + list.Id + "')/Items";

            string filter = r.Query["$filter"];
            if (filter != null)
            {
                Match test = Regex.Match(filter, "^\\s*(?<field>\\w+)\\s+eq\\s+'(?<value>(?:[^']|'')*)'\\s*$");
                if (!test.Success) return Reply.Error(400, "System.ArgumentException", "The stand-in's $filter knows \"field eq 'value'\" only: " + filter);
                string field = ItemVersions.InternalName(test.Groups["field"].Value), value = test.Groups["value"].Value.Replace("''", "'");
                XElement found = Atom.Feed(r, href, items.Where(i => string.Equals(i[field], value, StringComparison.OrdinalIgnoreCase))
                    .Select(i => Atom.Entry(r, "SP.ListItem", href + "(" + i.Id + ")", ItemVersions.Props(i, i))));
                XNamespace atom = "http://www.w3.org/2005/Atom";
                foreach (XElement e in found.DescendantsAndSelf().Where(e => e.Name.Namespace == XNamespace.None))
                    e.Name = atom + e.Name.LocalName;
                return Atom.Answer(r, found);
            }

            int skipToken, top;
            if (int.TryParse(r.Query["$skiptoken"], NumberStyles.Integer, CultureInfo.InvariantCulture, out skipToken))
                items = items.Where(i => i.Id > skipToken);
            if (!int.TryParse(r.Query["$top"], NumberStyles.Integer, CultureInfo.InvariantCulture, out top) || top <= 0) top = PageSize;
            List<Item> page = items.Take(top).ToList();
            XElement feed = Atom.Feed(r, href, page.Select(i => Atom.Entry(r, "SP.ListItem", href + "(" + i.Id + ")", ItemVersions.Props(i, i))));
            if (items.Count() > page.Count)
                feed.Add(new XElement("link", new XAttribute("rel", "next"), new XAttribute("href",
                    r.AbsoluteUrl(r.Web.Url.TrimEnd('/') + "/_vti_bin/ListData.svc/" + set + "?$skiptoken=" + page.Last().Id + "&$top=" + top))));
            return Atom.Answer(r, feed);
        }
    }
}
