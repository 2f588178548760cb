// Stand-in for a SharePoint server, which can't be had here: writes answers in the shape of
// SharePoint's REST (OData v3 Atom) XML. The feed/entry/content/link elements are written in NO
// namespace, because the project's XPath reads them unprefixed ("//entry/content/m:properties",
// "following-sibling::link[1]"), which in XPath 1.0 means no namespace; the properties are d:*
// in the OData data-services namespace, types and m:properties in its metadata namespace.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public static class Atom
    {
        public static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        public static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        const string Scheme = "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme";

        /// <summary>d:name holding the text, with m:type when given; a null text is m:null="true".</summary>
        public static XElement P(string name, string text, string edmType = null)
        {
            XElement p = new XElement(D + name);
            if (edmType != null) p.Add(new XAttribute(M + "type", edmType));
            if (text == null) p.Add(new XAttribute(M + "null", "true"));
            else p.Value = text;
            return p;
        }

        /// <summary>d:name typed from the value: string, int, long, bool, Guid, double.</summary>
        public static XElement P(string name, object value)
        {
            if (value is int) return P(name, ((int)value).ToString(CultureInfo.InvariantCulture), "Edm.Int32");
            if (value is long) return P(name, ((long)value).ToString(CultureInfo.InvariantCulture), "Edm.Int64");
            if (value is bool) return P(name, (bool)value ? "true" : "false", "Edm.Boolean");
            if (value is Guid) return P(name, ((Guid)value).ToString(), "Edm.Guid");
            if (value is double) return P(name, ((double)value).ToString("R", CultureInfo.InvariantCulture), "Edm.Double");
            return P(name, value == null ? null : value.ToString());
        }

        /// <summary>A complex value: d:name m:type="type" with child properties.</summary>
        public static XElement Complex(string name, string type, params XElement[] children)
        {
            return new XElement(D + name, new XAttribute(M + "type", type), children);
        }

        /// <summary>
        /// Properties of an entity by spec: "Name" for text, "Name:Type" for Guid, Int16, Int32, Int64,
        /// Boolean, Double or DateTime. Missing numbers and booleans answer 0 and false.
        /// </summary>
        public static IEnumerable<XElement> Props(Entity e, params string[] spec)
        {
            foreach (string s in spec)
            {
                string[] parts = s.Split(':');
                string name = parts[0], type = parts.Length > 1 ? parts[1] : null;
                switch (type)
                {
                    case null: yield return P(name, e[name] ?? ""); break;
                    case "Guid": yield return P(name, e.Guid(name)); break;
                    case "Boolean": yield return P(name, e.Bool(name)); break;
                    case "Int64": yield return P(name, e.Long(name)); break;
                    case "Int16":
                    case "Int32": yield return P(name, e.Long(name).ToString(CultureInfo.InvariantCulture), "Edm." + type); break;
                    default: yield return P(name, e[name], "Edm." + type); break;
                }
            }
        }

        /// <summary>An entry of the given SP type; href is relative to the web's "_api/".</summary>
        public static XElement Entry(Req r, string type, string href, IEnumerable<XElement> props)
        {
            return new XElement("entry",
                new XElement("id", ApiBase(r) + href),
                new XElement("category", new XAttribute("term", type), new XAttribute("scheme", Scheme)),
                new XElement("link", new XAttribute("rel", "edit"), new XAttribute("href", href)),
                new XElement("title"),
                new XElement("updated", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                new XElement("author", new XElement("name")),
                new XElement("content", new XAttribute("type", "application/xml"),
                    new XElement(M + "properties", props)));
        }

        public static XElement Feed(Req r, string href, IEnumerable<XElement> entries)
        {
            return new XElement("feed",
                new XElement("id", ApiBase(r) + href),
                new XElement("title"),
                new XElement("updated", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                entries);
        }

        /// <summary>Answers an entry, feed or bare d: element as its own document, with the prefixes declared.</summary>
        public static Reply Answer(Req r, XElement root)
        {
            root.Add(new XAttribute(XNamespace.Xml + "base", ApiBase(r)),
                new XAttribute(XNamespace.Xmlns + "d", D.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "m", M.NamespaceName));
            string contentType = root.Name == "entry" ? "application/atom+xml;type=entry"
                : root.Name == "feed" ? "application/atom+xml;type=feed" : "application/xml";
            return Reply.Xml(root, contentType);
        }

        /// <summary>"http://127.0.0.1:port/sites/sample/_api/".</summary>
        public static string ApiBase(Req r)
        {
            return r.AbsoluteUrl(r.Web.Url.TrimEnd('/') + "/_api/");
        }
    }
}
