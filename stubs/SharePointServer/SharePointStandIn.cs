// Stand-in for a SharePoint server, which can't be had here: the HTTP core. A System.Net.HttpListener
// on 127.0.0.1 takes each request, finds the web its path is under, and hands the rest of the path
// to the handler whose [Route] pattern matches it. Handlers live in partial-class files by area
// (RestWeb.cs, Csom.cs, SignIn.cs ...); a new area is a new file with [Route] methods, nothing here
// changes. Every answer is computed from the data loaded from the data file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    /// <summary>Marks a handler: HTTP method ("GET", "POST" or "*") and a pattern matched, whole and
    /// ignoring case, against the path after the web's URL (e.g. "/_api/web/siteusers").</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RouteAttribute : Attribute
    {
        public readonly string Method;
        public readonly Regex Pattern;

        public RouteAttribute(string method, string pattern)
        {
            Method = method;
            Pattern = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }

    public partial class SharePointStandIn : IDisposable
    {
        static readonly List<KeyValuePair<RouteAttribute, MethodInfo>> Routes =
            typeof(SharePointStandIn).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SelectMany(m => m.GetCustomAttributes<RouteAttribute>().Select(a => new KeyValuePair<RouteAttribute, MethodInfo>(a, m)))
                .ToList();

        readonly HttpListener _listener = new HttpListener();
        Thread _loop;

        /// <summary>The data; handlers read and change it under <see cref="Sync"/>.</summary>
        public Farm Data { get; private set; }
        public readonly object Sync = new object();
        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }
        /// <summary>Entries per page of paged feeds (site users) unless the request gives $top.</summary>
        public int PageSize = 100;

        /// <summary>The sample data file shipped beside the assembly.</summary>
        public static string SampleDataFile
        {
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(SharePointStandIn).Assembly.CodeBase).LocalPath), "SampleSite.xml"); }
        }

        /// <param name="dataFilePath">data file; null for SampleSite.xml beside the assembly</param>
        /// <param name="port">port on 127.0.0.1; 0 picks a free one</param>
        public SharePointStandIn(string dataFilePath = null, int port = 0)
        {
            Data = DataFile.Load(dataFilePath ?? SampleDataFile);
            Port = port != 0 ? port : FreePort();
        }

        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _loop = new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true, Name = "SharePoint stand-in" };
            _loop.Start();
        }

        public void Stop()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        public void Dispose() { Stop(); }

        void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                Req req = new Req(this, context.Request);
                lock (Sync) reply = Dispatch(req);
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                reply = Reply.Error(500, ex.GetType().FullName, ex.Message);
            }
            try { reply.Send(context.Response, Data.Version, context.Request.HttpMethod != "HEAD"); }
            catch (Exception) { /* the client went away */ }
        }

        Reply Dispatch(Req req)
        {
            if (req.Web == null) return Reply.Error(404, "System.IO.FileNotFoundException", "No site at " + req.Path);
            foreach (KeyValuePair<RouteAttribute, MethodInfo> route in Routes)
            {
                if (route.Key.Method != "*" && !route.Key.Method.Equals(req.Method, StringComparison.OrdinalIgnoreCase)) continue;
                Match match = route.Key.Pattern.Match(req.Rest);
                if (!match.Success) continue;
                req.Match = match;
                return (Reply)route.Value.Invoke(this, new object[] { req });
            }
            if (req.Rest.StartsWith("/_api", StringComparison.OrdinalIgnoreCase) || req.Rest.StartsWith("/_vti_bin", StringComparison.OrdinalIgnoreCase))
                return Reply.Error(404, "System.ArgumentException", "The stand-in does not answer " + req.Method + " " + req.Rest);
            return Page(req);
        }

        /// <summary>Any other path under a web: a plain page. Asked with X-FORMS_BASED_AUTH_ACCEPTED: f and
        /// no sign-in cookie, it names the sign-in page in the forms-auth headers.</summary>
        Reply Page(Req req)
        {
            Reply reply = Reply.Text(200, "text/html", "<html><head><title>" + HttpUtility.HtmlEncode(req.Web["Title"])
                + "</title></head><body>" + HttpUtility.HtmlEncode(req.Web["Title"]) + "</body></html>");
            if ("f".Equals(req.Headers["X-FORMS_BASED_AUTH_ACCEPTED"], StringComparison.OrdinalIgnoreCase) && req.SignedInAs == null)
            {
                string signIn = req.Authority + SignInPath + "?ReturnUrl=" + Uri.EscapeDataString(req.Path);
                reply.Headers["X-Forms_Based_Auth_Required"] = signIn;
                reply.Headers["X-Forms_Based_Auth_Return_Url"] = signIn;
            }
            return reply;
        }

        /// <summary>The user a request acts as: the signed-in user (FedAuth cookie) when the site knows
        /// or can add them, else the site's CurrentUser attribute, else its first user.</summary>
        public Principal CurrentUser(Req req)
        {
            Site site = req.Web.Site;
            Principal user = null;
            if (!string.IsNullOrEmpty(req.SignedInAs)) user = FindOrAddUser(site, req.SignedInAs);
            return user ?? site.Users.FirstOrDefault(u => u.Matches(site["CurrentUser"]))
                ?? site.Users.FirstOrDefault(u => u.PrincipalType == 1);
        }

        /// <summary>A site user by login, trimmed login, e-mail or title; a directory user of that name
        /// is added to the site first. Null when neither knows the name.</summary>
        public Principal FindOrAddUser(Site site, string name)
        {
            Principal user = site.Users.FirstOrDefault(u => u.Matches(name));
            if (user != null) return user;
            Principal known = Data.Directory.FirstOrDefault(u => u.Matches(name));
            if (known == null) return null;
            user = new Principal { Owner = site };
            foreach (KeyValuePair<string, string> p in known.P) user[p.Key] = p.Value;
            user["Id"] = (site.Users.Count == 0 ? 1 : site.Users.Max(u => u.Id) + 1).ToString();
            user["PrincipalType"] = known.PrincipalType.ToString();
            user["IsSiteAdmin"] = "false";
            site.Users.Add(user);
            return user;
        }
    }

    /// <summary>One request as the handlers see it.</summary>
    public sealed class Req
    {
        readonly HttpListenerRequest _request;
        string _body;

        public Req(SharePointStandIn server, HttpListenerRequest request)
        {
            _request = request;
            Server = server;
            Path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string rest;
            Web = server.Data.FindWeb(Path, out rest);
            Rest = rest;
            Cookie fedAuth = request.Cookies["FedAuth"];
            if (fedAuth != null && fedAuth.Value.Length > 0)
            {
                try { SignedInAs = Encoding.UTF8.GetString(Convert.FromBase64String(Uri.UnescapeDataString(fedAuth.Value))); }
                catch (FormatException) { SignedInAs = null; }
            }
        }

        public SharePointStandIn Server { get; private set; }
        public string Method { get { return _request.HttpMethod; } }
        /// <summary>Unescaped path, e.g. "/sites/sample/_api/web".</summary>
        public string Path { get; private set; }
        /// <summary>The path after the web's URL, e.g. "/_api/web".</summary>
        public string Rest { get; private set; }
        public Match Match { get; internal set; }
        public Web Web { get; private set; }
        public NameValueCollection Query { get { return _request.QueryString; } }
        public NameValueCollection Headers { get { return _request.Headers; } }
        /// <summary>The login the FedAuth cookie names, or null.</summary>
        public string SignedInAs { get; private set; }
        /// <summary>"http://127.0.0.1:port".</summary>
        public string Authority { get { return _request.Url.GetLeftPart(UriPartial.Authority); } }

        public string Body
        {
            get
            {
                if (_body == null)
                    using (StreamReader reader = new StreamReader(_request.InputStream, _request.ContentEncoding ?? Encoding.UTF8))
                        _body = reader.ReadToEnd();
                return _body;
            }
        }

        /// <summary>Absolute URL of a server-relative one.</summary>
        public string AbsoluteUrl(string serverRelativeUrl) { return Authority + serverRelativeUrl; }
    }

    /// <summary>One answer: status, content type, body, extra headers.</summary>
    public sealed class Reply
    {
        public int Status = 200;
        public string ContentType = "text/plain";
        public string Body = "";
        public readonly NameValueCollection Headers = new NameValueCollection();

        public static Reply Text(int status, string contentType, string body)
        {
            return new Reply { Status = status, ContentType = contentType + "; charset=utf-8", Body = body };
        }

        public static Reply Xml(XElement root, string contentType = "application/xml")
        {
            return Text(200, contentType, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + root.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>An OData error document, as SharePoint's REST answers failures.</summary>
        public static Reply Error(int status, string type, string message)
        {
            XNamespace m = Atom.M;
            Reply reply = Xml(new XElement(m + "error", new XAttribute(XNamespace.Xmlns + "m", m.NamespaceName),
                new XElement(m + "code", "-1, " + type), new XElement(m + "message", message)));
            reply.Status = status;
            return reply;
        }

        public void Send(HttpListenerResponse response, string version, bool withBody = true)
        {
            response.StatusCode = Status;
            response.ContentType = ContentType;
            response.Headers["MicrosoftSharePointTeamServices"] = version;
            response.Headers["SPRequestGuid"] = Guid.NewGuid().ToString();
            foreach (string name in Headers) response.Headers[name] = Headers[name];
            byte[] bytes = Encoding.UTF8.GetBytes(withBody ? Body : "");
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }
    }
}
