// Stand-in for a SharePoint server, which can't be had here: the taxonomy web service
// (POST {web}/_vti_bin/TaxonomyClientService.asmx, SOAP 1.1 document/literal, namespace
// http://schemas.microsoft.com/sharepoint/taxonomy/soap/), GetTermSets and GetTermsByLabel, answered
// from the term stores of the data file. Each answers an XML string (escaped in the result element):
//
//   <Container xmlns="http://schemas.microsoft.com/sharepoint/taxonomy/soap/"><TermStore>
//     <T a9="{term id}">
//       <LS><TL a32="label" a31="true|false (default label)"/>..</LS>   labels in the asked language
//       <TMS><TM a24="{term set id}" a12="term set name" a40="parent labels joined by ';'"/></TMS>
//     </T>..
//   </TermStore></Container>
//
// lcid 0 asks for the term store's default language; a term without labels in the asked language
// answers those of the default language. A term store or term set GetTermSets names that does not
// exist gives a SOAP fault. Client time stamps are not kept: every term set asked is answered whole.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public partial class SharePointStandIn
    {
        static readonly XNamespace SoapEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace TaxonomySoap = "http://schemas.microsoft.com/sharepoint/taxonomy/soap/";

        [Route("POST", "/_vti_bin/TaxonomyClientService.asmx")]
        Reply TaxonomyClientService(Req r)
        {
            XElement call = XDocument.Parse(r.Body).Descendants(SoapEnvelope + "Body").Elements().FirstOrDefault();
            try
            {
                switch (call == null ? "" : call.Name.LocalName)
                {
                    case "GetTermSets": return GetTermSets(call);
                    case "GetTermsByLabel": return GetTermsByLabel(call);
                }
                throw new ArgumentException("The stand-in's taxonomy web service does not know " + (call == null ? "an empty body" : call.Name.LocalName) + ".");
            }
            catch (Exception ex)
            {
                return Reply.Text(500, "text/xml", new XElement(SoapEnvelope + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapEnvelope.NamespaceName),
                    new XElement(SoapEnvelope + "Body", new XElement(SoapEnvelope + "Fault",
                        new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message)))).ToString(SaveOptions.DisableFormatting));
            }
        }

        /// <summary>sharedServiceIds and termSetIds are XML lists of ids, paired by position.</summary>
        Reply GetTermSets(XElement call)
        {
            List<Guid> storeIds = IdList(SoapArgument(call, "sharedServiceIds"));
            List<Guid> setIds = IdList(SoapArgument(call, "termSetIds"));
            int lcid = int.Parse(SoapArgument(call, "lcid") ?? "0", CultureInfo.InvariantCulture);
            XElement termStore = new XElement(TaxonomySoap + "TermStore");
            XElement timeStamps = new XElement("timeStamps");
            for (int i = 0; i < setIds.Count; i++)
            {
                Guid storeId = storeIds[Math.Min(i, storeIds.Count - 1)];
                TermStore store = Data.TermStores.FirstOrDefault(s => s.Id == storeId);
                if (store == null) throw new ArgumentException("Term store " + storeId + " does not exist.");
                TermSet set = store.Groups.SelectMany(g => g.TermSets).FirstOrDefault(s => s.Id == setIds[i]);
                if (set == null) throw new ArgumentException("Term set " + setIds[i] + " does not exist in term store " + storeId + ".");
                termStore.Add(set.AllTerms.Select(t => TaxonomyTerm(t, lcid)));
                timeStamps.Add(new XElement("timeStamp", DateTime.UtcNow.Ticks));
            }
            return SoapAnswer("GetTermSets", new XElement(TaxonomySoap + "Container", termStore),
                new XElement(TaxonomySoap + "serverTermSetTimeStampXml", timeStamps.ToString(SaveOptions.DisableFormatting)));
        }

        /// <summary>Terms of every term store with a label in the asked language equal to the label
        /// (ExactMatch) or starting with it, ignoring case; termIds, when given, limits them to those
        /// ids. addIfNotFound is not carried out.</summary>
        Reply GetTermsByLabel(XElement call)
        {
            string label = (SoapArgument(call, "label") ?? "").Trim();
            int lcid = int.Parse(SoapArgument(call, "lcid") ?? "0", CultureInfo.InvariantCulture);
            bool exact = "ExactMatch".Equals(SoapArgument(call, "matchOption"));
            int size = int.Parse(SoapArgument(call, "resultCollectionSize") ?? "100", CultureInfo.InvariantCulture);
            List<Guid> termIds = IdList(SoapArgument(call, "termIds"));
            IEnumerable<Term> terms = Data.AllTerms
                .Where(t => termIds.Count == 0 || termIds.Contains(t.Id))
                .Where(t => Labels(t, lcid).Any(l => exact
                    ? string.Equals(l["Value"], label, StringComparison.OrdinalIgnoreCase)
                    : (l["Value"] ?? "").StartsWith(label, StringComparison.OrdinalIgnoreCase)))
                .Take(size);
            return SoapAnswer("GetTermsByLabel", new XElement(TaxonomySoap + "Container",
                new XElement(TaxonomySoap + "TermStore", terms.Select(t => TaxonomyTerm(t, lcid)))));
        }

        static Reply SoapAnswer(string method, XElement result, params XElement[] outValues)
        {
            XElement response = new XElement(TaxonomySoap + method + "Response",
                new XElement(TaxonomySoap + method + "Result", result.ToString(SaveOptions.DisableFormatting)), outValues);
            return Reply.Text(200, "text/xml", new XElement(SoapEnvelope + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapEnvelope.NamespaceName),
                new XElement(SoapEnvelope + "Body", response)).ToString(SaveOptions.DisableFormatting));
        }

        static string SoapArgument(XElement call, string name)
        {
            XElement argument = call.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return argument == null ? null : argument.Value;
        }

        /// <summary>The ids of an XML list such as &lt;termSetIds&gt;&lt;termSetId&gt;{id}&lt;/termSetId&gt;&lt;/termSetIds&gt;.</summary>
        static List<Guid> IdList(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return new List<Guid>();
            return XElement.Parse(xml).DescendantsAndSelf().Where(e => !e.HasElements).Select(e => Guid.Parse(e.Value.Trim())).ToList();
        }

        /// <summary>The term's labels in the language (0: the store's default), else in the default language.</summary>
        static List<Entity> Labels(Term term, int lcid)
        {
            int defaultLanguage = term.OwningSet.Group.Store.DefaultLanguage;
            List<Entity> labels = term.Labels.Where(l => l.Int("Language", defaultLanguage) == (lcid == 0 ? defaultLanguage : lcid)).ToList();
            return labels.Count > 0 ? labels : term.Labels.Where(l => l.Int("Language", defaultLanguage) == defaultLanguage).ToList();
        }

        static XElement TaxonomyTerm(Term term, int lcid)
        {
            TermSet set = term.OwningSet;
            Term parent = term.Parent as Term;
            return new XElement(TaxonomySoap + "T", new XAttribute("a9", term.Id.ToString()),
                new XElement(TaxonomySoap + "LS", Labels(term, lcid).Select(l => new XElement(TaxonomySoap + "TL",
                    new XAttribute("a32", l["Value"] ?? ""), new XAttribute("a31", l.Bool("IsDefaultForLanguage") ? "true" : "false")))),
                new XElement(TaxonomySoap + "TMS", new XElement(TaxonomySoap + "TM", new XAttribute("a24", set.Id.ToString()),
                    new XAttribute("a12", set.Name), new XAttribute("a40", parent == null ? "" : parent.PathOfTerm))));
        }
    }
}
