using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using Pelvera.BrivoLix.Core.SharePoint;

namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// Client of SharePoint's Lists web service (_vti_bin/lists.asmx). It signs in as the context
    /// does: its cookies and credentials. Url is set by the caller to the web's lists.asmx.
    /// </summary>
    [WebServiceBinding(Name = "ListsSoap", Namespace = SoapNamespace)]
    public class Lists : SoapHttpClientProtocol
    {
        private const string SoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";

        public Lists(SPOnlineClaimsContext context)
        {
            context.SetCookies(this);
            Credentials = context.Handler.Credentials;
        }

        /// <summary>
        /// The versions of one field of an item: a Versions element holding one Version element
        /// per version, newest first, with the field's value of that version and its Modified
        /// time and Editor as attributes.
        /// </summary>
        /// <param name="strlistID">the list's id</param>
        /// <param name="strlistItemID">the item's id</param>
        /// <param name="strFieldName">the field's internal name</param>
        [SoapDocumentMethod(SoapNamespace + "GetVersionCollection", RequestNamespace = SoapNamespace, ResponseNamespace = SoapNamespace,
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetVersionCollection(string strlistID, string strlistItemID, string strFieldName)
        {
            object[] results = Invoke("GetVersionCollection", new object[] { strlistID, strlistItemID, strFieldName });
            return (XmlNode)results[0];
        }
    }
}
