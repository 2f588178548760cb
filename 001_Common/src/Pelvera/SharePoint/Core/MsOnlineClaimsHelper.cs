/*
 * Signs a user in to an Office 365 site by claims and keeps the cookies that result. SignIn fills
 * TokenRequest with the escaped service, user, password and site host, and posts it to the token
 * service. It takes the BinarySecurityToken from the answer and posts that token to the site's
 * sign-in page, which sets the cookies. The CookieContainer property runs SignIn when it finds no
 * container yet and keeps the result, so later reads send no requests. Post serves both steps.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using Pelvera.Windows.Logging;

namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// Office 365 claims sign-in: asks the security token service for a token for the site's
    /// host with the user name and password, then hands the token to the site, which answers
    /// with the FedAuth and rtFa cookies.
    /// </summary>
    public class MsOnlineClaimsHelper
    {
        /// <summary>
        /// Relative to the site's host; the page takes the issued token as its whole form body.
        /// </summary>
        private const string SignInPath = "/_forms/default.aspx?wa=wsignin1.0";
        private readonly Uri _siteUri;
        private readonly string _userName;
        private readonly string _password;
        /// <summary>
        /// Stays null until a sign-in returns; a SignIn that throws leaves it null, so the next
        /// read tries again.
        /// </summary>
        private CookieContainer _cookieContainer;

        /// <summary>
        /// The security token service; a setting, so it can point at another sign-in service. The
        /// running program's appSettings key SecurityTokenServiceUrl sets it when present.
        /// </summary>
        public static string SecurityTokenServiceUrl { get; set; } = ConfigurationManager.AppSettings["SecurityTokenServiceUrl"] ?? "https://login.microsoftonline.com/extSTS.srf";

        /// <summary>
        /// No request is sent here; url must be absolute, since new Uri throws UriFormatException
        /// on a relative one.
        /// </summary>
        public MsOnlineClaimsHelper(string url, string userName, string password)
        {
            _siteUri = new Uri(url);
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Signs in on first access; the cookies are then reused.
        /// </summary>
        public CookieContainer CookieContainer
        {
            get
            {
                if (_cookieContainer == null)
                {
                    _cookieContainer = SignIn();
                }
                return _cookieContainer;
            }
        }

        private CookieContainer SignIn()
        {
            string realm = _siteUri.GetLeftPart(UriPartial.Authority);
            // Every value is XML-escaped because it lands inside the envelope as text; a "&" or
            // "<" in a password would otherwise break the request.
            string request = string.Format(TokenRequest, SecurityElement.Escape(SecurityTokenServiceUrl), SecurityElement.Escape(_userName),
                SecurityElement.Escape(_password), SecurityElement.Escape(realm));
            XmlDocument response = new XmlDocument();
            response.LoadXml(Post(SecurityTokenServiceUrl, request, "application/soap+xml; charset=utf-8", null));
            XmlNamespaceManager namespaces = new XmlNamespaceManager(response.NameTable);
            namespaces.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            namespaces.AddNamespace("S", "http://www.w3.org/2003/05/soap-envelope");
            // Searched anywhere in the answer, under the WS-Security prefix bound above.
            XmlNode token = response.SelectSingleNode("//wsse:BinarySecurityToken", namespaces);
            if (token == null)
            {
                // With no token, the SOAP fault's reason text becomes the message when the answer
                // carries one.
                XmlNode fault = response.SelectSingleNode("//S:Fault//S:Text", namespaces);
                throw new InvalidOperationException(fault == null ? "The sign-in service issued no token." : fault.InnerText);
            }

            // A fresh container, so cookies from an earlier sign-in are not mixed in.
            CookieContainer cookies = new CookieContainer();
            // The answer's body is ignored; only the cookies it sets into the container matter.
            Post(realm + SignInPath, token.InnerText, "application/x-www-form-urlencoded", cookies);
            // A missing FedAuth cookie is only logged, so callers still get the container and fail
            // later on their own requests.
            if (cookies.GetCookies(_siteUri)["FedAuth"] == null)
            {
                LogService.ActiveLogWriter.WriteWarning(Guid.Empty, nameof(MsOnlineClaimsHelper), nameof(SignIn), "No FedAuth cookie for {0}", realm);
            }
            return cookies;
        }

        private static string Post(string url, string body, string contentType, CookieContainer cookies)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            // Null for the token request, which needs no cookies; the sign-in post passes its
            // container here to collect them.
            request.CookieContainer = cookies;
            // The sign-in page's cookies come on its own answer, so a redirect it sends is not
            // followed.
            request.AllowAutoRedirect = false;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            // An error status makes GetResponse throw WebException, so a rejected post surfaces as
            // an exception rather than a body.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// WS-Trust issue request with a user name token; {0} service, {1} user, {2} password,
        /// {3} the site host the token is for.
        /// </summary>
        private const string TokenRequest =
@"<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"" xmlns:a=""http://www.w3.org/2005/08/addressing"" xmlns:u=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
  <s:Header>
    <a:Action s:mustUnderstand=""1"">http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</a:Action>
    <a:To s:mustUnderstand=""1"">{0}</a:To>
    <o:Security s:mustUnderstand=""1"" xmlns:o=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"">
      <o:UsernameToken><o:Username>{1}</o:Username><o:Password>{2}</o:Password></o:UsernameToken>
    </o:Security>
  </s:Header>
  <s:Body>
    <t:RequestSecurityToken xmlns:t=""http://schemas.xmlsoap.org/ws/2005/02/trust"">
      <wsp:AppliesTo xmlns:wsp=""http://schemas.xmlsoap.org/ws/2004/09/policy""><a:EndpointReference><a:Address>{3}</a:Address></a:EndpointReference></wsp:AppliesTo>
      <t:KeyType>http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey</t:KeyType>
      <t:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</t:RequestType>
      <t:TokenType>urn:oasis:names:tc:SAML:1.0:assertion</t:TokenType>
    </t:RequestSecurityToken>
  </s:Body>
</s:Envelope>";
    }
}
