using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Pelvera.SharePoint.Core.TaxonomyManagement
{
    /// <summary>
    /// SOAP client of SharePoint's taxonomy web service (/_vti_bin/TaxonomyClientService.asmx):
    /// document/literal, wrapped, in the service's namespace. The caller sets Url, and sets
    /// Credentials and CookieContainer when the site needs them. Both calls give the service's
    /// answer as an XML string, unparsed.
    /// </summary>
    [WebServiceBinding(Name = "Taxonomy web serviceSoap", Namespace = Taxonomywebservice.ServiceNamespace)]
    public class Taxonomywebservice : SoapHttpClientProtocol
    {
        internal const string ServiceNamespace = "http://schemas.microsoft.com/sharepoint/taxonomy/soap/";

        /// <summary>
        /// The terms of the requested term sets. sharedServiceIds and termSetIds are XML lists of
        /// term store and term set ids, clientTimeStamps and clientVersions the matching lists of
        /// what the client already holds; serverTermSetTimeStampXml receives the server's time
        /// stamps of the returned term sets.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "GetTermSets", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace,
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetTermSets(string sharedServiceIds, string termSetIds, int lcid, string clientTimeStamps, string clientVersions,
            out string serverTermSetTimeStampXml)
        {
            object[] results = Invoke("GetTermSets", new object[] { sharedServiceIds, termSetIds, lcid, clientTimeStamps, clientVersions });
            serverTermSetTimeStampXml = (string)results[1];
            return (string)results[0];
        }

        /// <summary>
        /// Terms of any term set having a label that matches, at most resultCollectionSize of
        /// them; termIds limits the search to those terms when not empty.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "GetTermsByLabel", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace,
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetTermsByLabel(string label, int lcid, StringMatchOption matchOption, int resultCollectionSize, string termIds,
            bool addIfNotFound)
        {
            object[] results = Invoke("GetTermsByLabel", new object[] { label, lcid, matchOption, resultCollectionSize, termIds, addIfNotFound });
            return (string)results[0];
        }
    }

    /// <summary>
    /// How GetTermsByLabel compares labels.
    /// </summary>
    [XmlType(Namespace = Taxonomywebservice.ServiceNamespace)]
    public enum StringMatchOption
    {
        ExactMatch
    }
}
