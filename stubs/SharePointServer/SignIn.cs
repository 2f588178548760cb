// Stand-in for a SharePoint server, which can't be had here: forms sign-in (the sign-in page and
// the authentication web service) and Office 365 sign-in (token service and wsignin1.0). Any user name and
// password are accepted; the answer hands out a FedAuth cookie naming the user (base64 of the
// name), and later requests act as that user when the site or the directory knows the name.
// Requests without the cookie are accepted too (they act as the site's CurrentUser); Windows
// (NTLM) sign-in is never challenged.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;

namespace SharePointServer
{
    public partial class SharePointStandIn
    {
        /// <summary>Sign-in page, at the host root or under any site.</summary>
        public const string SignInPath = "/_forms/default.aspx";

        [Route("GET", "/_forms/default.aspx")]
        Reply SignInPage(Req r)
        {
            return Reply.Text(200, "text/html", "<html><body><form method=\"post\">"
                + "<input name=\"username\" /><input name=\"password\" type=\"password\" />"
                + "<input type=\"submit\" value=\"Sign in\" /></form></body></html>");
        }

        /// <summary>Form fields username and password (application/x-www-form-urlencoded); a
        /// ReturnUrl query value makes the answer a redirect there.</summary>
        [Route("POST", "/_forms/default.aspx")]
        Reply SignIn(Req r)
        {
            NameValueCollection form = HttpUtility.ParseQueryString(r.Body);
            string user = form["username"] ?? "";
            // Office 365 sign-in posts the token the token service issued (wa=wsignin1.0).
            if ("wsignin1.0".Equals(r.Query["wa"]))
            {
                user = Encoding.UTF8.GetString(Convert.FromBase64String(r.Body.Trim()));
            }
            string returnUrl = r.Query["ReturnUrl"];
            Reply reply = Reply.Text(string.IsNullOrEmpty(returnUrl) ? 200 : 302, "text/plain", "Signed in as " + user);
            if (!string.IsNullOrEmpty(returnUrl)) reply.Headers["Location"] = returnUrl;
            reply.Headers["Set-Cookie"] = "FedAuth=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(user))) + "; path=/; HttpOnly";
            return reply;
        }

        /// <summary>Forms sign-in web service: SOAP Login(username, password).</summary>
        [Route("POST", "/_vti_bin/authentication.asmx")]
        Reply AuthenticationLogin(Req r)
        {
            string user = SoapValue(r.Body, "username");
            Reply reply = Reply.Text(200, "text/xml; charset=utf-8",
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><LoginResponse xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\">"
                + "<LoginResult><CookieName>FedAuth</CookieName><ErrorCode>NoError</ErrorCode></LoginResult></LoginResponse></soap:Body></soap:Envelope>");
            reply.Headers["Set-Cookie"] = "FedAuth=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(user))) + "; path=/; HttpOnly";
            return reply;
        }

        /// <summary>Stand-in for the Office 365 security token service: a WS-Trust issue request
        /// with a user name token gets a token naming the user, which the site's wsignin1.0 post
        /// turns into the FedAuth cookie.</summary>
        [Route("POST", "/extSTS.srf")]
        Reply IssueToken(Req r)
        {
            string user = SoapValue(r.Body, "Username");
            return Reply.Text(200, "application/soap+xml; charset=utf-8",
                "<S:Envelope xmlns:S=\"http://www.w3.org/2003/05/soap-envelope\"><S:Body><wst:RequestSecurityTokenResponse xmlns:wst=\"http://schemas.xmlsoap.org/ws/2005/02/trust\">"
                + "<wst:RequestedSecurityToken><wsse:BinarySecurityToken xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(user)) + "</wsse:BinarySecurityToken></wst:RequestedSecurityToken></wst:RequestSecurityTokenResponse></S:Body></S:Envelope>");
        }

        static string SoapValue(string envelope, string localName)
        {
            var element = System.Xml.Linq.XDocument.Parse(envelope).Descendants().FirstOrDefault(e => e.Name.LocalName == localName);
            return element == null ? "" : element.Value;
        }
    }
}
