/*
 * Connects to a SharePoint web over HTTP and serves REST, CSOM and SOAP calls for it from one
 * shared cookie container. Each CreateContextAsync overload first probes the site anonymously for
 * its login-page and version headers. It then gets cookies from a browser window, the WinINet
 * cookie store, a parent context or given credentials, trims the URL down to the web that answers,
 * and builds the handler. MountAsync then fills the web, site, current-user and user-information
 * caches before CurrentContext is set. Form digests, term sets and principals are cached per
 * context, while the cookie-header table, the throttle deadline, DefaultNamespaces and
 * CurrentContext are static and shared by every context. The nested types turn REST replies into
 * small holders and keep the site's users and groups keyed by ID.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.UserProfiles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.XPath;
using Pelvera.BrivoLix.Core.Utilities;
using Pelvera.SharePoint.Core;
using Pelvera.Windows.Logging;

namespace Pelvera.BrivoLix.Core.SharePoint {
    /// <summary>
    /// An HttpClient whose BaseAddress is the resolved web URL, so strings passed to GetAsync and
    /// PostAsync resolve against it. A path starting with '/' keeps only the scheme, host and port
    /// of BaseAddress, and an absolute URL ignores it. Instances come only from the static
    /// CreateContextAsync overloads, because the constructor is private. MountAsync has run before
    /// any of them returns, so Web, Site and the user lookups are set by then.
    /// </summary>
    public class SPOnlineClaimsContext : HttpClient {

        /// <summary>
        /// Both version fields are set once during creation from the
        /// MicrosoftSharePointTeamServices response header: the raw text here, and its family
        /// through GetSharePointVersion.
        /// </summary>
        private string _fullVersion = string.Empty;
        private SPVersionFamily _versionFamily = SPVersionFamily.Unknown;

        #region Private Declarations
        /// <summary>
        /// Cookie headers captured by GetCookiesAsync, keyed by the exact url string the caller
        /// passed. The table is static, so a header stored by one call is found by a later
        /// CreateContextAsync(url, container, ...) given the same string. A different spelling of
        /// the same site, escaped or with a trailing slash, does not match.
        /// </summary>
        private static Dictionary<string, string> _allCookieHeaders = new Dictionary<string, string>();
        //this will form what authentication method we will use to web request
        public SPAuthenticationMode _authenticationMode = SPAuthenticationMode.Default;
        private bool _includeFormsAuthAcceptedHeader = false;
        private SPWebCache _webCache = null;
        private SPSiteCache _siteCache = null;
        private SPUserInformationCache _userInformationCache = null;
        /// <summary>
        /// Set only by CreateContextAsync(url, ICredentials), after the context is mounted. A child
        /// context of an MsOnline parent casts it to NetworkCredential to sign in again, so in that
        /// mode it must hold a NetworkCredential.
        /// </summary>
        public ICredentials _credentials = null;
        /// <summary>
        /// String values per term-set ID, filled and read only through TryGetTermSetCache,
        /// UpdateTermSetCache and TryRemoveTermSetCache; safe for parallel callers.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _allTermSetsCache;
        /// <summary>
        /// The handler given to the base HttpClient, which disposes it along with the context. Its
        /// CookieContainer object is also handed to CSOM and SOAP clients, so all three send the
        /// same cookies.
        /// </summary>
        public readonly HttpClientHandler _handler = null;
        /// <summary>
        /// Runs EnumerateAllTermSets on the first read of AllTermSets and keeps that result, null
        /// included, for the context's lifetime; later reads make no server calls.
        /// </summary>
        private readonly Lazy<List<global::Core.Exporting.XTermSet>> _allTermSetsEnumerator;
        /// <summary>
        /// Digests taken from response headers by CacheFormDigestIfAvailable, consumed front to
        /// back by GetFormDigestAsync.
        /// </summary>
        private readonly ConcurrentQueue<FormDigestCache> _allFormDigestCache = null;
        /// <summary>
        /// Raw cookie header from the login window or from _allCookieHeaders. CreateContextAsync,
        /// given this context as parent, replays it onto a new container for the site's authority.
        /// </summary>
        private string _cookieHeader;
        /// <summary>
        /// After a successful user-information mount this points at that cache's dictionary, so
        /// both see the same entries; it stays null when the mount fails.
        /// </summary>
        public ConcurrentDictionary<int, SPPrincipalCache> _allPrincipalsCache;

        /// <summary>
        /// Passing true makes the base client dispose the handler with the context. Only fields
        /// that need no network are set here; the caches come later from MountAsync.
        /// </summary>
        private SPOnlineClaimsContext(Uri siteUri, HttpClientHandler handler) : base(handler, true) {
            BaseAddress = siteUri;
            _handler = handler;
            _allTermSetsCache = new ConcurrentDictionary<Guid, string>();
            _allTermSetsEnumerator = new Lazy<List<global::Core.Exporting.XTermSet>>(() => {
                return EnumerateAllTermSets();
            });
            _allFormDigestCache = new ConcurrentQueue<FormDigestCache>();
        }

        /// <summary>
        /// Registers the XML prefixes used by the XPath queries. InitializeNamespaces rebuilds the
        /// same table on every CreateContextAsync call, replacing this instance.
        /// </summary>
        static SPOnlineClaimsContext() {
            // The prefixes 'sp' and 'z' share one namespace URI, as do 'd' and 'gp'. XPath matches
            // by URI, so a query may use either prefix of a pair.
            DefaultNamespaces = new XmlNamespaceManager(new NameTable());
            DefaultNamespaces.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/soap/");
            DefaultNamespaces.AddNamespace("z", "http://schemas.microsoft.com/sharepoint/soap/");
            DefaultNamespaces.AddNamespace("s", "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882");
            DefaultNamespaces.AddNamespace("dt", "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882");
            DefaultNamespaces.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            DefaultNamespaces.AddNamespace("sv", "schemas-microsoft-com:xml-sql");
            DefaultNamespaces.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");
            DefaultNamespaces.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
            DefaultNamespaces.AddNamespace("gp", "http://schemas.microsoft.com/ado/2007/08/dataservices");
            DefaultNamespaces.AddNamespace("a", "http://www.w3.org/2005/Atom");
        }

        /// <summary>
        /// The order matters. The web cache comes first because the current-user query below and
        /// SPUserInformationCache.MountAsync read Web.ServerRelativeUrl and Web.WebTemplate. The
        /// site cache must exist before GetSiteQuota is called on it.
        /// </summary>
        private async Task MountAsync() {
            _webCache = new SPWebCache(this, BaseAddress);
            await _webCache.MountAsync();

            // BaseAddress is kept as set at creation even when the mounted web reports another
            // URL; the difference is only logged.
            if(BaseAddress != new Uri(_webCache.Url)) {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, "SPContext", "MountAsync",
                    "Web URL and base address for BCS context is different. BaseAddress : {0}, Web Url : {1}",
                    BaseAddress.ToString(), _webCache.Url);
            }

            _siteCache = new SPSiteCache(this);
            await _siteCache.MountAsync().ConfigureAwait(false);

            // The query is sent below the web's server-relative URL, so the user is the one of
            // this site and not of the site at the host root.
            XPathDocument document = await GetDocumentAsync(string.Format("{0}/_api/Web/CurrentUser?$Select=Id,IsSiteAdmin,LoginName",
                _webCache.ServerRelativeUrl.TrimEnd(new char[] { '/' })));

            // The Atom entry's m:properties holds the Id, IsSiteAdmin and LoginName picked by
            // $Select. UserID, IsSiteAdmin and LoginName keep these values for the life of the
            // context.
            XPathNavigator navigator = document.CreateNavigator().SelectSingleNode("//entry/content/m:properties",
                DefaultNamespaces);
            UserID = navigator.SelectSingleNode("d:Id", DefaultNamespaces).EnsureAvailability(
                "Unable to retrieve the current user identifier.").ValueAsInt;
            IsSiteAdmin = navigator.SelectSingleNode("d:IsSiteAdmin",
                DefaultNamespaces).EnsureAvailability("Unable to retrieve the current user role.").ValueAsBoolean;
            LoginName = navigator.SelectSingleNode("d:LoginName",
                DefaultNamespaces).EnsureAvailability("Unable to retrieve the current user LoginName.").Value;
            // Only site administrators load the quota, so a non-admin context skips that request.
            if(IsSiteAdmin) {
                await _siteCache.GetSiteQuota().ConfigureAwait(false);
            }

            // A failed mount does not fail creation. QueryUserID then works against an empty cache
            // and falls back to EnsureUser on the server, and _allPrincipalsCache stays null.
            _userInformationCache = new SPUserInformationCache(this);
            bool mountResult = await _userInformationCache.MountAsync();
            if(mountResult == true) {
                _allPrincipalsCache = _userInformationCache._allPrincipalsCache;
            }
        }

        /// <summary>
        /// Walks every term store, group and term set with CSOM, one ExecuteQuery per collection,
        /// and records each set by its term-set and term-store IDs. Each level has its own
        /// try/catch, so a store, group or set that fails is logged and skipped while the rest go
        /// on. A failure outside those handlers, such as loading the store list, gives null instead
        /// of a list.
        /// </summary>
        private List<global::Core.Exporting.XTermSet> EnumerateAllTermSets() {
            try {
                using(ClientContext clientContext = CreateClientContext()) {
                    TermStoreCollection termStores = TaxonomySession.GetTaxonomySession(clientContext).TermStores;
                    clientContext.Load(termStores);
                    clientContext.ExecuteQuery();
                    List<global::Core.Exporting.XTermSet> termSetEnumerator = new List<global::Core.Exporting.XTermSet>();
                    foreach(TermStore termStore in termStores) {
                        try {
                            LogService.ActiveLogWriter.WriteLine(Guid.Empty, "SPContext", "EnumerateAllTermSets", "Enumerating term store '{0}'.", termStore.Name);
                            TermGroupCollection termGroups = termStore.Groups;
                            clientContext.Load(termGroups);
                            clientContext.ExecuteQuery();

                            foreach(TermGroup termGroup in termGroups) {
                                try {
                                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, "SPContext", "EnumerateAllTermSets", "Enumerating Taxonomy Group '{0}'.",
                                        string.Format("{0}|{1}", termStore.Name, termGroup.Name));
                                    TermSetCollection termSets = termGroup.TermSets;
                                    clientContext.Load(termSets);
                                    clientContext.ExecuteQuery();
                                    foreach(TermSet termSet in termSets) {
                                        try {
                                            LogService.ActiveLogWriter.WriteLine(Guid.Empty, "SPContext", "EnumerateAllTermSets", "Enumerating Taxonomy Term Set '{0}'.",
                                                string.Format("{0}|{1}|{2}", termStore.Name, termGroup.Name, termSet.Name));
                                            // Names are only logged; each entry keeps just the two
                                            // IDs, so a caller needing names must load them again.
                                            termSetEnumerator.Add(new global::Core.Exporting.XTermSet(termSet.Id, termStore.Id));
                                        } catch(Exception ex) {
                                            LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateAllTermSets", "Error in loading Term-Set '\\{0}\\{1}\\{2}' : {3}",
                                                termGroup.Name, termStore.Name, termSet.Name, ex.Message);
                                        }
                                    }
                                } catch(Exception ex) {
                                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateAllTermSets", "Error in loading Taxonomy Group '\\{0}\\{1}' : {2}",
                                        termGroup.Name, termStore.Name, ex.Message);
                                }
                            }
                        } catch(Exception ex) {
                            LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateAllTermSets", "Error in loading Termstore '{0}' : {1}",
                                termStore.Name, ex.Message);
                        }
                    }
                    return termSetEnumerator;
                }
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateAllTermSets", "Error in loading Managed Taxonomy Terms '{0}'", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// POSTs an empty body to the web's contextinfo endpoint and parses the reply into a
        /// ContextInformation. A non-success status or any exception is logged and gives null. The
        /// result is not added to the digest queue.
        /// </summary>
        public async Task<ContextInformation> GetContextInformationAsync() {
            try {
                // The digest is asked of this web's site, since the server accepts it only there.
                string uri = string.Format("{0}/_api/contextinfo", Web.ServerRelativeUrl.TrimEnd(new char[] { '/' }));
                using(HttpResponseMessage response = await this.PostAsync(uri, new StringContent(string.Empty))) {
                    if(response.IsSuccessStatusCode) {
                        using(Stream stream = await response.Content.ReadAsStreamAsync()) {
                            return new ContextInformation(new XPathDocument(stream));
                        }
                    } else {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetContextInformationAsync", "Request error : {0}", response.ReasonPhrase);
                    }
                }
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetContextInformationAsync", "Error in getting contextinfo : {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Dequeues cached digests until one is unexpired and non-blank, dropping the expired ones.
        /// A returned digest leaves the queue, so each cached value is handed out once unless a
        /// later response header queues it again. With none left, contextinfo supplies a fresh
        /// digest, which is not cached. When both routes fail the result is an empty string, never
        /// null.
        /// </summary>
        public async Task<string> GetFormDigestAsync() {
            FormDigestCache cachedItem = null;
            try {
                while(_allFormDigestCache.TryDequeue(out cachedItem)) {
                    if(!cachedItem.IsExpired && !string.IsNullOrWhiteSpace(cachedItem.FormDigestValue)) {
                        return cachedItem.FormDigestValue;
                    }
                }
                ContextInformation contextInformation = await GetContextInformationAsync().ConfigureAwait(false);
                if(contextInformation != null && !string.IsNullOrWhiteSpace(contextInformation.FormDigestValue)) {
                    return contextInformation.FormDigestValue;
                }
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetFormDigestAsync", "Getting Form digest : {0}", ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Queues the first x-requestdigest value of a successful response with its own timestamp;
        /// null or failed responses and blank headers add nothing. Calling it after requests that
        /// return the header keeps GetFormDigestAsync from going to contextinfo.
        /// </summary>
        public void CacheFormDigestIfAvailable(HttpResponseMessage response) {
            try {
                if(response != null && response.IsSuccessStatusCode) {
                    IEnumerable<string> contentHeaders = null;
                    if(response.Headers.TryGetValues("x-requestdigest", out contentHeaders)) {
                        string formDigestValue = contentHeaders.FirstOrDefault();
                        if(!string.IsNullOrWhiteSpace(formDigestValue)) {
                            _allFormDigestCache.Enqueue(new FormDigestCache(formDigestValue));
                        }
                    }
                }
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "CacheFormDigestIfAvailable", "Error in opportunistically caching form digest : {0}", ex.Message);
            }
        }
        #endregion

        #region Static Declarations
        /// <summary>
        /// Shared by every XPath query here, nested types included. InitializeNamespaces replaces
        /// the whole instance, so a query already holding the old manager keeps using it.
        /// </summary>
        public static XmlNamespaceManager DefaultNamespaces { get; private set; }

        /// <summary>
        /// Cookie sign-in with no parent context, through the login window or the silent
        /// cookie-store read; see the parentContext overload.
        /// </summary>
        public static Task<SPOnlineClaimsContext> CreateContextAsync(string url, bool showLoginDialog = true) {
            return CreateContextAsync(url, null, showLoginDialog);
        }

        /// <summary>
        /// Called at the start of CreateContextAsync(url, container, credentials). The table
        /// matches the one built by the static constructor, so a prefix change must be made in
        /// both.
        /// </summary>
        public static void InitializeNamespaces() {
            DefaultNamespaces = new XmlNamespaceManager(new NameTable());
            DefaultNamespaces.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/soap/");
            DefaultNamespaces.AddNamespace("z", "http://schemas.microsoft.com/sharepoint/soap/");
            DefaultNamespaces.AddNamespace("s", "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882");
            DefaultNamespaces.AddNamespace("dt", "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882");
            DefaultNamespaces.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            DefaultNamespaces.AddNamespace("sv", "schemas-microsoft-com:xml-sql");
            DefaultNamespaces.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");
            DefaultNamespaces.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
            DefaultNamespaces.AddNamespace("gp", "http://schemas.microsoft.com/ado/2007/08/dataservices");
            DefaultNamespaces.AddNamespace("a", "http://www.w3.org/2005/Atom");
        }

        public string FullVersion {
            get {
                return _fullVersion;
            }
        }

        /// <summary>
        /// Set from FullVersion's leading major number by GetSharePointVersion; Unknown for a
        /// prefix not listed there.
        /// </summary>
        public SPVersionFamily Version {
            get {
                return _versionFamily;
            }
        }

        /// <summary>
        /// Windows sign-in: the credentials go with every request.
        /// </summary>
        public static async Task<SPOnlineClaimsContext> CreateContextAsync(string url, ICredentials credentials) {
            // A fresh, empty cookie container is used. _credentials is set only after the inner
            // call returns, so it is still null while MountAsync loads the caches.
            SPOnlineClaimsContext context = await CreateContextAsync(url, new CookieContainer(), credentials);
            context._credentials = credentials;
            return context;
        }

        public static async Task<SPOnlineClaimsContext> CreateContextAsync(string url, CookieContainer cookieContainer, ICredentials credentials = null) {
            // ServicePointManager is process-wide, so this protocol choice applies to every
            // request the process makes, not only this context's.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            InitializeNamespaces();

            string siteUrl = UnescapeDataString(url);
            string authority = GetLeftPart(siteUrl);
            // A network error or an unexpected status throws, naming the site.
            SiteInformation siteInfo = await GetLoginPageUrlAsync(siteUrl);

            // Trim the site URL to its base and get the server relative URL from the JSON feed
            int index = siteUrl.IndexOf("/_", StringComparison.InvariantCultureIgnoreCase);
            if(index > -1) {
                siteUrl = siteUrl.Substring(0, index);
            }
            siteUrl = siteUrl.TrimEnd(new char[] { '/' });

            // Reset the final site USL to include the server relative Url path
            string serverRelativeUrl = await GetServerRelativeUrlAsync(siteUrl, cookieContainer, credentials);
            // An empty result, when no level of the path answered with XML, leaves the trimmed URL
            // as the base address.
            if(!string.IsNullOrWhiteSpace(serverRelativeUrl)) {
                siteUrl = authority + serverRelativeUrl;
            }
            HttpClientHandler handler = new HttpClientHandler() {
                CookieContainer = cookieContainer,
                Credentials = credentials,
            };

            SPOnlineClaimsContext context = new SPOnlineClaimsContext(new Uri(siteUrl), handler);
            context._includeFormsAuthAcceptedHeader = siteInfo.IncludeFormsAuthHeaders;
            context.GetSharePointVersion(siteInfo.Version, context);
            context._fullVersion = siteInfo.Version;

            string cookieHeader;
            
            // Attaches a header saved by GetCookiesAsync for the same url string, so this context
            // can act as a parent for cookie-header children. The cookies actually sent still come
            // only from the given container.
            if (_allCookieHeaders != null && _allCookieHeaders.Count > 0)
            {
                cookieHeader = _allCookieHeaders.Where(m => m.Key == url).Select(m => m.Value).FirstOrDefault();

                if (cookieHeader != null)
                    context._cookieHeader = cookieHeader;
            }

            // CurrentContext is replaced only after mounting returns; a throw from MountAsync
            // leaves the previous context current.
            await context.MountAsync();
            CurrentContext = context;
            return context;
        }

        /// <summary>
        /// Chooses the family by the version text's leading characters: '16.0.x' gives
        /// SharePoint2016, '15' 2013, '14' 2010, '12' 2007, anything else Unknown. The result is
        /// written into the context argument, which both callers pass as the same instance.
        /// </summary>
        private void GetSharePointVersion(string version, SPOnlineClaimsContext context)
        {
            if (version.StartsWith("16"))
            {
                context._versionFamily = SPVersionFamily.SharePoint2016;
            }
            else if (version.StartsWith("15"))
            {
                context._versionFamily = SPVersionFamily.SharePoint2013;
            }
            else if (version.StartsWith("12"))
            {
                context._versionFamily = SPVersionFamily.SharePoint2007;
            }
            else if (version.StartsWith("14"))
            {
                context._versionFamily = SPVersionFamily.SharePoint2010;
            }
            else
            {
                context._versionFamily = SPVersionFamily.Unknown;
            }
        }

        /// <summary>
        /// Without a parent, cookies come from the login window when showLoginDialog is true, and
        /// are read silently from the WinINet cookie store for the login page otherwise. A null
        /// result is only logged, so the context may be built with no sign-in cookies and then fail
        /// in MountAsync. With a parent, MsOnline contexts sign in again with the parent's
        /// NetworkCredential, and other modes reuse the parent's raw cookie header.
        /// </summary>
        public static async Task<SPOnlineClaimsContext> CreateContextAsync(string url, SPOnlineClaimsContext parentContext, bool showLoginDialog = true) {
            // Get the left portion of the URL to use for the authority
            string siteUrl = UnescapeDataString(url);
            string authority = GetLeftPart(siteUrl);
            SiteInformation siteInfo = await GetLoginPageUrlAsync(siteUrl);

            CookieContainer container = new CookieContainer();
            string cookieHeader = null;
            if(parentContext == null) {
                ClaimsLoginDialog loginDialog = new ClaimsLoginDialog(siteUrl, siteInfo.LoginPageUrl);
                CookieCollection cookies;
                if(showLoginDialog == true) {
                    cookies = await loginDialog.AuthenticateAsync();
                } else {
                    cookies = loginDialog.GetCookies(siteInfo.LoginPageUrl);
                }
                if(cookies == null) {
                    LogService.ActiveLogWriter.WriteWarning(Guid.Empty, "SPOnlineClaimsContext", "CreateContextAsync", "Unable to retrieve required authentication cookies.", null);
                } else {
                    container.Add(cookies);
                }
                // The dialog's header is set only when a FedAuth-bearing header was read; it
                // becomes this context's _cookieHeader for later children.
                cookieHeader = loginDialog.CookieHeader;
                loginDialog = null;
            } else {
                if(parentContext._authenticationMode == SPAuthenticationMode.MsOnline) {
                    System.Net.NetworkCredential credentials = (NetworkCredential)parentContext._credentials;
                    MsOnlineClaimsHelper msOnlineLogin = new MsOnlineClaimsHelper(siteUrl, credentials.UserName, credentials.Password);
                    container = msOnlineLogin.CookieContainer;
                } else {
                    // The whole header is applied to the authority root, so the cookies go to
                    // every path on that host. In this branch cookieHeader stays null, so the new
                    // context has no header of its own to pass on.
                    container.SetCookies(new Uri(authority), parentContext._cookieHeader);
                }
            }

            int index = siteUrl.IndexOf("/_", StringComparison.InvariantCultureIgnoreCase);
            if(index > -1) {
                siteUrl = siteUrl.Substring(0, index);
            }
            siteUrl = siteUrl.TrimEnd(new char[] { '/' });

            // Reset the final site USL to include the server relative Url path
            string serverRelativeUrl = await GetServerRelativeUrlAsync(siteUrl, container);
            if(!string.IsNullOrWhiteSpace(serverRelativeUrl)) {
                siteUrl = authority + serverRelativeUrl;
            }
            // No Credentials are set here, so requests carry only the cookies.
            HttpClientHandler handler = new HttpClientHandler() {
                CookieContainer = container,
            };

            SPOnlineClaimsContext context = new SPOnlineClaimsContext(new Uri(siteUrl), handler);
            context.GetSharePointVersion(siteInfo.Version, context);
            context._fullVersion = siteInfo.Version;
            context._includeFormsAuthAcceptedHeader = siteInfo.IncludeFormsAuthHeaders;
            context._cookieHeader = cookieHeader;
            await context.MountAsync();
            CurrentContext = context;
            return context;
        }

        /// <summary>
        /// Signs in the same way as the parentless branch of CreateContextAsync but returns only
        /// the cookie container. The dialog's cookie header is recorded in _allCookieHeaders under
        /// the url as given, overwriting an earlier entry. Passing the same url string and this
        /// container to CreateContextAsync(url, container) later attaches the header to that
        /// context.
        /// </summary>
        public static async Task<CookieContainer> GetCookiesAsync(string url, bool showLoginDialog = true) {
            // Get the left portion of the URL to use for the authority
            string siteUrl = UnescapeDataString(url);
            string authority = GetLeftPart(siteUrl);

            SiteInformation siteInfo = await GetLoginPageUrlAsync(siteUrl);
            CookieContainer container = new CookieContainer();
            ClaimsLoginDialog loginDialog = new ClaimsLoginDialog(siteUrl, siteInfo.LoginPageUrl);
            CookieCollection cookies;

            if(showLoginDialog == true) {
                cookies = await loginDialog.AuthenticateAsync();
            } else {
                cookies = loginDialog.GetCookies(siteInfo.LoginPageUrl);
            }
            // Stored before the null check, so a failed sign-in records a null header for this
            // url.
            _allCookieHeaders[url] = loginDialog.CookieHeader;
            if(cookies == null) {
                LogService.ActiveLogWriter.WriteWarning(Guid.Empty, "SPOnlineClaimsContext", "CreateContextAsync", "Unable to retrieve required authentication cookies.", null);
            } else {
                container.Add(cookies);
            }
            return container;
        }

        private static async Task<string> GetServerRelativeUrlAsync(string url, CookieContainer container, ICredentials credentials = null) {
            string serverRelativeUrl = string.Empty;

            using(HttpClientHandler handler = new HttpClientHandler() { CookieContainer = container, Credentials = credentials })
            using(HttpClient client = new HttpClient(handler)) {
                do {
                    string requestUrl = string.Format("{0}/_api/Web?$select=id,ServerRelativeUrl,Title", url);
                    using(HttpResponseMessage response = await client.GetAsync(requestUrl)) {
                        if(response.IsSuccessStatusCode && HasValidContentType(response.Content) == true) {
                            using(Stream stream = await response.Content.ReadAsStreamAsync()) {
                                XPathDocument document = new XPathDocument(stream);
                                XPathNavigator navigator = document.CreateNavigator();
                                serverRelativeUrl = navigator.SelectSingleNode("//d:ServerRelativeUrl", DefaultNamespaces).GetNodeValueOrEmpty();
                            }
                            break;
                        } else {
                            if(TryGetParentUrl(url, out url) == false) {
                                break;
                            }
                        }
                    }
                } while(string.IsNullOrEmpty(serverRelativeUrl));
            }
            return serverRelativeUrl;
        }

        /// <summary>
        /// Accepts any media type containing 'xml', such as 'application/atom+xml'. A 'text/html'
        /// sign-in page that comes back with status 200 therefore counts as a failure. A missing
        /// Content-Type throws inside the try and gives false.
        /// </summary>
        private static bool HasValidContentType(HttpContent content) {
            try {
                if(content != null) {
                    return content.Headers.ContentType.MediaType.IndexOf("xml", StringComparison.InvariantCultureIgnoreCase) > -1;
                }
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPOnlineClaimsContext", "HasValidContentType", "Error in validating mime type : {0}", ex.Message);
            }
            return false;
        }

        private static bool TryGetParentUrl(string url, out string parentUrl) {
            int index = url.LastIndexOf("/");
            if(index > 7)       //to skip the begining https://
            {
                parentUrl = url.Substring(0, index);
                return true;
            }
            parentUrl = string.Empty;
            return false;
        }

        private static string TrimUrl(string url) {
            int index = url.IndexOf("/_", StringComparison.InvariantCultureIgnoreCase);
            if(index > -1) {
                url = url.Substring(0, index);
            }
            url = url.TrimEnd(new char[] { '/' });
            return url;
        }
        #endregion

        /// <summary>
        /// The context most recently created by any overload; static, so it is shared by the whole
        /// process.
        /// </summary>
        public static SPOnlineClaimsContext CurrentContext { get; private set; }

        /// <summary>
        /// GETs a URL relative to BaseAddress and loads the body into an XPathDocument. Status
        /// errors, transport errors and parse errors are all logged first. Then either the 'Access
        /// denied' ApplicationException is thrown or, when throwException is false, null is
        /// returned. The message is the same whatever the cause, so the preceding log entry holds
        /// the real status or error.
        /// </summary>
        public async Task<XPathDocument> GetDocumentAsync(string relativeUrl, bool throwException = true) {
            try {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, "SPContext", "GetDocumentAsync", "BCS operation {0}", relativeUrl);
                using(HttpResponseMessage response = await GetAsync(relativeUrl)) {
                    if(response.IsSuccessStatusCode) {
                        using(Stream stream = await response.Content.ReadAsStreamAsync()) {
                            return new XPathDocument(stream);
                        }
                    } else {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetDocumentAsync", "Error in request {0} : {1} {2} {3}",
                            relativeUrl, response.StatusCode.ToString(), response.ReasonPhrase, response.RequestMessage.RequestUri.ToString());
                    }
                }
            } catch(HttpRequestException hex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetDocumentAsync", "Error while requesting {0} : {1}", relativeUrl, hex.Message);
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetDocumentAsync", "Error during request {0} : {1}", relativeUrl, ex.Message);
            }
            if(throwException == true) {
                throw new ApplicationException(string.Format("Access denied. You do not have permission to perform this action or access this resource. \r\nBCS endpoint : {0} \r\n Request Url : {1}", 
                    BaseAddress.ToString(), relativeUrl));
            }
            return null;
        }

        /// <summary>
        /// True only for a 2xx status. Errors and exceptions give false after logging, without
        /// throwing.
        /// </summary>
        public async Task<bool> EnsureAvailabilityAsync(string relativeUrl) {
            try {
                using(HttpResponseMessage response = await GetAsync(relativeUrl)) {
                    return response.IsSuccessStatusCode;
                }
            } catch(HttpRequestException hex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnsureAvailablityAsync", "Error while requesting {0} : {1}", relativeUrl, hex.Message);
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnsureAvailablityAsync", "Error during request {0} : {1}", relativeUrl, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Empty when the profile lookup fails or finds no entry; the URL itself may also be empty
        /// when the profile has no personal site.
        /// </summary>
        public async Task<string> GetPersonalSiteUrl(string accountName) {
            PersonalSiteInformation psInformation = await GetPersonalSiteInformation(accountName);
            if(psInformation == null) {
                return string.Empty;
            }
            return psInformation.Url;
        }

        public async Task<PersonalSiteInformation> GetPersonalSiteInformation(string accountName) {
            PersonalSiteInformation information = null;
            try {
                string escapedAccountName = HttpUtility.UrlEncode(accountName.Quoted());
                XPathDocument deliverProfileDocument = await GetDocumentAsync(string.Format(
                    "/_api/SP.UserProfiles.ProfileLoader.Current/GetProfileForUrls(@v)?@v='{0}{1}'&$Expand=SPSInformation",
                    Web.Url, escapedAccountName));
                XPathNodeIterator iterator = deliverProfileDocument.CreateNavigator().Select("//entry/content/m:properties", DefaultNamespaces);
                if(iterator.MoveNext()) {
                    information = new PersonalSiteInformation(iterator.Current);
                }
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetPersonalSiteInformation", "Error in enumerating personal site children : {0}", ex.Message);
            }
            return information;
        }

        /// <summary>
        /// Queues one account's personal site through CSOM with the context's cookies. A true
        /// result only means ExecuteQuery returned without throwing.
        /// </summary>
        public bool CreatePersonalSiteEnqueue(string accountName) {
            try {
                using(ClientContext context = CreateClientContext()) {
                    ProfileLoader loader = ProfileLoader.GetProfileLoader(context);
                    // A failed request is logged and gives false.
                    loader.CreatePersonalSiteEnqueueBulk(new string[1] { accountName });
                    loader.Context.ExecuteQuery();
                }
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "CreatePersonalSiteEnqueue", "Error during personal site creation : {0}", ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pages through a people search for entries with a personal-site membership, 50 rows at a
        /// time, sorted by AccountName descending, and calls userCallback for each kept row. Paging
        /// advances by the RowCount the server reports. With TotalRows 120, requests start at rows
        /// 0, 50 and 100, and the loop ends when recordIndex reaches 120 or a page reports 0 rows.
        /// A null callback returns before any request.
        /// </summary>
        public async Task EnumerateOneDriveUsers(Action<SpoUserInformation> userCallback) {
            if(userCallback == null)
                return;
            int recordIndex = 0;
            int recordPerPage = 50;
            int pageRowCount = -1;
            int totalRowCount = -1;
            try {
                do {
                    // {1} takes recordIndex as startrow and {2} takes recordPerPage as rowlimit.
                    string query = string.Format("{0}/_api/search/query?querytext='SPSPeopleSiteMembershipId:*'&sortlist='AccountName:descending'&selectproperties='UserName,AccountName,SipAddress,UserProfile_GUID'&rowlimit={2}&startrow={1}",
                        Web.Url.TrimEnd(new char[] { '/' }), recordIndex, recordPerPage);
                    try {
                        XPathDocument searchResult = await GetDocumentAsync(query).ConfigureAwait(false);
                        XPathNavigator navigator = searchResult.CreateNavigator();
                        XPathNodeIterator iterator = navigator.Select("//d:Cells/d:results", DefaultNamespaces);
                        pageRowCount = navigator.SelectSingleNode("//d:Table/d:RowCount", DefaultNamespaces).ValueAsInt;
                        totalRowCount = navigator.SelectSingleNode("//d:Table/d:TotalRows", DefaultNamespaces).ValueAsInt;
                        // Advanced before the rows are handled, so a row that throws does not stop
                        // or repeat paging.
                        recordIndex += pageRowCount;
                        while(iterator.MoveNext()) {
                            try {
                                XPathNavigator innerNavigator = iterator.Current;
                                // The paths start with ".//", so each row gives its own values.
                                string accountName = innerNavigator.SelectSingleNode(".//d:Key[text()='AccountName']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                                string loginName = innerNavigator.SelectSingleNode(".//d:Key[text()='UserName']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                                string sipAddress = innerNavigator.SelectSingleNode(".//d:Key[text()='SipAddress']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                                string userProfileId = innerNavigator.SelectSingleNode(".//d:Key[text()='UserProfile_GUID']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                                // Only rows whose UserName contains '#EXT#' reach the callback;
                                // every other row is logged and skipped.
                                if(loginName.IndexOf("#EXT#", StringComparison.InvariantCultureIgnoreCase) == -1) {
                                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, "SPContext", "EnumerateOneDriveUsers", "Excluding excess user identifier '{0}' '{1}' '{2}' '{3}'", accountName, loginName, sipAddress, userProfileId);
                                    continue;
                                }
                                userCallback(new SpoUserInformation(accountName, loginName, sipAddress, userProfileId));
                            } catch(Exception ex) {
                                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateOneDriveUsers", "Error in enumerating personal site node '{0}' : '{1}' : {2}", Web.Url, query, ex.Message);
                            }
                        }
                    } catch(Exception ex) {
                        // A failed page skips a full 50 rows and keeps the previous page's counts
                        // for the loop test. If the very first page fails, pageRowCount is still
                        // -1 and the loop ends.
                        recordIndex += recordPerPage;
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateOneDriveUsers", "Error in enumerating personal site node '{0}' : '{1}' : {2}", Web.Url, query, ex.Message);
                    }
                } while(pageRowCount > 0 && recordIndex < totalRowCount);
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateOneDriveUsers", "Error in enumerating personal site '{0}' : {1}", Web.Url, ex.Message);
            }
        }

        /// <summary>
        /// Sends the same query, with the same paging and the same '#EXT#' filter, as
        /// EnumerateOneDriveUsers, and logs under that method's name, so the two hand the callback
        /// the same rows.
        /// </summary>
        public async Task EnumerateOneDriveUsersAndGroups(Action<SpoUserInformation> userCallback) {
            if(userCallback == null)
                return;
            int recordIndex = 0;
            int recordPerPage = 50;
            int pageRowCount = -1;
            int totalRowCount = -1;
            try {
                do {
                    string query = string.Format("{0}/_api/search/query?querytext='SPSPeopleSiteMembershipId:*'&sortlist='AccountName:descending'&selectproperties='UserName,AccountName,SipAddress,UserProfile_GUID'&rowlimit={2}&startrow={1}",
                        Web.Url.TrimEnd(new char[] { '/' }), recordIndex, recordPerPage);
                    try {
                        XPathDocument searchResult = await GetDocumentAsync(query).ConfigureAwait(false);
                        XPathNavigator navigator = searchResult.CreateNavigator();
                        XPathNodeIterator iterator = navigator.Select("//d:Cells/d:results", DefaultNamespaces);
                        pageRowCount = navigator.SelectSingleNode("//d:Table/d:RowCount", DefaultNamespaces).ValueAsInt;
                        totalRowCount = navigator.SelectSingleNode("//d:Table/d:TotalRows", DefaultNamespaces).ValueAsInt;
                        recordIndex += pageRowCount;
                        while(iterator.MoveNext()) {
                            try {
                                XPathNavigator innerNavigator = iterator.Current;
                                string accountName = innerNavigator.SelectSingleNode(".//d:Key[text()='AccountName']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                                string loginName = innerNavigator.SelectSingleNode(".//d:Key[text()='UserName']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                                string sipAddress = innerNavigator.SelectSingleNode(".//d:Key[text()='SipAddress']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                                string userProfileId = innerNavigator.SelectSingleNode(".//d:Key[text()='UserProfile_GUID']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                                if(loginName.IndexOf("#EXT#", StringComparison.InvariantCultureIgnoreCase) == -1) {
                                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, "SPContext", "EnumerateOneDriveUsers", "Excluding excess user identifier '{0}' '{1}' '{2}' '{3}'", accountName, loginName, sipAddress, userProfileId);
                                    continue;
                                }
                                userCallback(new SpoUserInformation(accountName, loginName, sipAddress, userProfileId));
                            } catch(Exception ex) {
                                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateOneDriveUsers", "Error in enumerating personal site node '{0}' : '{1}' : {2}", Web.Url, query, ex.Message);
                            }
                        }
                    } catch(Exception ex) {
                        recordIndex += recordPerPage;
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateOneDriveUsers", "Error in enumerating personal site node '{0}' : '{1}' : {2}", Web.Url, query, ex.Message);
                    }
                } while(pageRowCount > 0 && recordIndex < totalRowCount);
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "EnumerateOneDriveUsers", "Error in enumerating personal site '{0}' : {1}", Web.Url, ex.Message);
            }
        }

		/// <summary>
		/// Builds and mounts a separate user-information cache on each call, apart from the one
		/// MountAsync keeps. The mount result is ignored, so a failed mount returns whatever
		/// principals were loaded, possibly none.
		/// </summary>
		public async Task<List<SPPrincipalCache>> GetSiteUsersAsync() {
			SPUserInformationCache userInformationCache = new SPUserInformationCache(this);
			await userInformationCache.MountAsync();

			return userInformationCache._allPrincipalsCache.Values.ToList();
		}

		/// <summary>
		/// Auto compares the value with the login name, trimmed login name, name, e-mail and title.
		/// A miss falls back to resolving the value on the server, which blocks on a CSOM call.
		/// </summary>
		public SPUserQueryResult QueryUserID(string value) {
            return _userInformationCache.QueryUserID(value, SPUserQueryType.Auto);
        }

        public SPUserQueryResult QueryUserID(string value, SPUserQueryType queryType) {
            return _userInformationCache.QueryUserID(value, queryType);
        }

        /// <summary>
        /// Null for an ID absent from the cache or not above zero; no server call is made.
        /// </summary>
        public SPPrincipalCache GetPrincipalCacheById(int id) {
            return _userInformationCache.GetPrincipalCacheById(id);
        }


        /// <summary>
        /// Only a Found result carries a real UserId; Multiple and NotFound carry -1 and give null
        /// here.
        /// </summary>
        public SPPrincipalCache GetPrincipalCacheByQueryResult(SPUserQueryResult result) {
            if(result.Status == SPUserQueryResultStatus.Found) {
                return _userInformationCache.GetPrincipalCacheById(result.UserId);
            }
            return null;
        }

        /// <summary>
        /// The CSOM context targets Web.Url. Before each of its requests, the handler's
        /// CookieContainer object is assigned, so CSOM sends the same cookies as this HttpClient
        /// and cookies it receives land in the same container. The handler's Credentials are not
        /// passed. The caller owns and must dispose the ClientContext.
        /// </summary>
        public ClientContext CreateClientContext() {
            ClientContext clientcontext = new ClientContext(Web.Url);
            clientcontext.ExecutingWebRequest += (sender, e) => {
                e.WebRequestExecutor.WebRequest.CookieContainer = _handler.CookieContainer;
            };
            return clientcontext;
        }

        /// <summary>
        /// As above for another web URL on the same cookies; only cookies valid for that URL's host
        /// are sent.
        /// </summary>
        public ClientContext CreateClientContext(string webUrl) {
            ClientContext clientcontext = new ClientContext(webUrl);
            clientcontext.ExecutingWebRequest += (sender, e) => {
                e.WebRequestExecutor.WebRequest.CookieContainer = _handler.CookieContainer;
            };
            return clientcontext;
        }

        /// <summary>
        /// Gives an ASMX proxy the same CookieContainer object, so the claims cookies, and any
        /// cookies the proxy receives, are shared with this context.
        /// </summary>
        public void SetCookies(SoapHttpClientProtocol protocol) {
            protocol.CookieContainer = _handler.CookieContainer;
        }

        public SPWebCache Web {
            get {
                return _webCache;
            }
        }

        public SPSiteCache Site {
            get {
                return _siteCache;
            }
        }

        public HttpClientHandler Handler {
            get {
                return _handler;
            }
        }

        /// <summary>
        /// A freshly mounted cache of the site's users and groups on every read; null when it
        /// cannot be mounted.
        /// </summary>
        public Task<SPUserInformationCache> SiteUserInfoList {
            get {
                return MountSiteUserInfoListAsync();
            }
        }

        /// <summary>
        /// Unlike GetSiteUsersAsync, a failed mount yields null rather than a partial cache.
        /// </summary>
        private async Task<SPUserInformationCache> MountSiteUserInfoListAsync() {
            SPUserInformationCache userInformationCache = new SPUserInformationCache(this);
            return await userInformationCache.MountAsync() ? userInformationCache : null;
        }

        /// <summary>
        /// QueryUserID off the calling thread, since a cache miss resolves the user on the server.
        /// </summary>
        public Task<SPUserQueryResult> QueryUserIDAsync(string value) {
            return Task.Run(() => QueryUserID(value));
        }

        /// <summary>
        /// Blocks while the server has asked callers to back off.
        /// </summary>
        public static void WaitIfThrottled() {
            // _throttledUntil is static, so a 429 or 503 seen by one context pauses requests from
            // every context in the process. Thread.Sleep blocks the calling thread, also when
            // called from async code.
            TimeSpan wait = _throttledUntil - DateTime.UtcNow;
            if(wait > TimeSpan.Zero) {
                System.Threading.Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// GET that waits and tries again while the server answers 429 or 503, for as long as its
        /// Retry-After header says, or a growing pause without one.
        /// </summary>
        public async Task<HttpResponseMessage> GetAsyncWithRetry(string url, HttpCompletionOption option, System.Threading.CancellationToken token) {
            // At most MaxRequestAttempts (5) requests, and the fifth response is returned whatever
            // its status. Without Retry-After the pause grows as attempt * 2 seconds: 2, 4, 6 and
            // 8 seconds before attempts 2 to 5.
            for(int attempt = 1; ; attempt++) {
                WaitIfThrottled();
                HttpResponseMessage response = await GetAsync(url, option, token);
                // Any status other than 429 and 503, success or failure, is returned at once.
                if(attempt >= MaxRequestAttempts || ((int)response.StatusCode != 429 && response.StatusCode != HttpStatusCode.ServiceUnavailable)) {
                    return response;
                }
                // Only the delta form of Retry-After is used; the date form leaves Delta null and
                // falls back to the growing pause.
                TimeSpan? retryAfter = response.Headers.RetryAfter == null ? null : response.Headers.RetryAfter.Delta;
                _throttledUntil = DateTime.UtcNow + (retryAfter ?? TimeSpan.FromSeconds(attempt * 2));
                LogService.ActiveLogWriter.WriteWarning(Guid.Empty, "SPContext", "GetAsyncWithRetry", "Throttled on {0}, attempt {1}", url, attempt);
                // The throttled response is disposed here; the one finally returned belongs to the
                // caller.
                response.Dispose();
            }
        }

        /// <summary>
        /// Like GetDocumentAsync with throttling retries; null when the request fails.
        /// </summary>
        public async Task<XPathDocument> GetDocumentAsyncWithRetry(string url, System.Threading.CancellationToken token) {
            try {
                using(HttpResponseMessage response = await GetAsyncWithRetry(url, HttpCompletionOption.ResponseContentRead, token)) {
                    if(response.IsSuccessStatusCode) {
                        using(Stream stream = await response.Content.ReadAsStreamAsync()) {
                            return new XPathDocument(stream);
                        }
                    }
                    // Reached for a non-success response after retries; like every failure here,
                    // it gives null rather than throwing.
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetDocumentAsyncWithRetry", "Error in request {0} : {1} {2}", url, response.StatusCode.ToString(), response.ReasonPhrase);
                }
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetDocumentAsyncWithRetry", "Error during request {0} : {1}", url, ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Forms sign-in through the authentication web service, or Office 365 sign-in for
        /// MsOnline; gives the FedAuth cookie, or null when the sign-in is refused.
        /// </summary>
        public static Cookie GetCookie(string url, SPAuthenticationMode mode, ICredentials credentials) {
            string authority = GetLeftPart(UnescapeDataString(url));
            // The credential is looked up for the authority with the 'Basic' scheme, so a
            // CredentialCache must hold an entry for that URI and scheme; a plain
            // NetworkCredential gives itself.
            NetworkCredential credential = credentials.GetCredential(new Uri(authority), "Basic");
            CookieContainer container;
            if(mode == SPAuthenticationMode.MsOnline) {
                container = new MsOnlineClaimsHelper(authority, credential.UserName, credential.Password).CookieContainer;
            } else {
                container = new CookieContainer();
                // The SOAP Login call posts the escaped user name and password in
                // FormsLoginRequest. SecurityElement.Escape keeps characters such as '<' or '&'
                // from breaking the XML body.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(authority + "/_vti_bin/authentication.asmx");
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Headers.Add("SOAPAction", "http://schemas.microsoft.com/sharepoint/soap/Login");
                request.CookieContainer = container;
                byte[] body = Encoding.UTF8.GetBytes(string.Format(FormsLoginRequest,
                    System.Security.SecurityElement.Escape(credential.UserName), System.Security.SecurityElement.Escape(credential.Password)));
                using(Stream stream = request.GetRequestStream()) {
                    stream.Write(body, 0, body.Length);
                }
                // The body is not read. The request is made for the cookies it stores in the
                // container, and GetResponse throws on a non-success status.
                using(WebResponse response = request.GetResponse()) {
                }
            }
            // Null when no FedAuth cookie was set for the authority, e.g. a refused sign-in that
            // still answered 200.
            return container.GetCookies(new Uri(authority))["FedAuth"];
        }

        /// <summary>
        /// Counts the first request, so at most four retries follow it.
        /// </summary>
        private const int MaxRequestAttempts = 5;
        /// <summary>
        /// DateTime.MinValue means no pause. Written by GetAsyncWithRetry and read by
        /// WaitIfThrottled from any thread, with no lock.
        /// </summary>
        private static DateTime _throttledUntil = DateTime.MinValue;
        /// <summary>
        /// {0} and {1} take the escaped user name and password.
        /// </summary>
        private const string FormsLoginRequest =
            "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
            "<Login xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\"><username>{0}</username><password>{1}</password></Login>" +
            "</soap:Body></soap:Envelope>";

        public async Task<SPWebCache> GetWebAsync(string url) {
            SPWebCache spWeb = null;
            string serverRelativeUrl = null;

            string webUrl = TrimUrl(url);
            do {
                string requestUrl = string.Format("{0}/_api/Web?$select=id,ServerRelativeUrl,Title", webUrl);
                using(HttpResponseMessage response = await GetAsync(requestUrl)) {
                    if(response.IsSuccessStatusCode && HasValidContentType(response.Content) == true) {
                        using(Stream stream = await response.Content.ReadAsStreamAsync()) {
                            spWeb = new SPWebCache(this, new Uri(webUrl), new XPathDocument(stream));
                            serverRelativeUrl = spWeb.ServerRelativeUrl;
                        }
                    } else {
                        if(TryGetParentUrl(webUrl, out webUrl) == false) {
                            break;
                        }
                    }
                }
            } while(string.IsNullOrEmpty(serverRelativeUrl));
            return spWeb;
        }

        /// <summary>
        /// Makes one request, because the loop breaks after the first response. webEntityName goes
        /// into an $filter on Id. The result is null unless the reply is a success with an XML
        /// content type, and nothing walks up on failure.
        /// </summary>
        public async Task<SPWebCache> GetWebAsync(string url, string webEntityName) {
            SPWebCache spWeb = null;
            string webUrl = TrimUrl(url);
            do {
                string requestUrl = string.Format("{0}/_api/Web?$filter=Id eq '{1}'&$select=id,ServerRelativeUrl,Title", webUrl, webEntityName);
                using(HttpResponseMessage response = await GetAsync(requestUrl)) {
                    if(response.IsSuccessStatusCode && HasValidContentType(response.Content) == true) {
                        using(Stream stream = await response.Content.ReadAsStreamAsync()) {
                            spWeb = new SPWebCache(this, new Uri(webUrl), new XPathDocument(stream));
                        }
                    }
                    break;
                }
            } while(true);
            return spWeb;
        }

        /// <summary>
        /// LoginName, UserID and IsSiteAdmin are set once by MountAsync from the current-user query
        /// of the mounted web.
        /// </summary>
        public string LoginName {
            get;
            private set;
        }

        public int UserID {
            get;
            private set;
        }

        public bool IsSiteAdmin {
            get;
            private set;
        }

        /// <summary>
        /// Read from the user-information cache mounted by MountAsync; null when that mount failed
        /// before the value was read.
        /// </summary>
        public string UserInfoListId {
            get {
                return _userInformationCache.Id;
            }
        }

        public string UserInfoListUrl {
            get {
                return _userInformationCache.ServerRelativeUrl;
            }
        }

        public static string UnescapeDataString(string url) {
            string unescapedUrl = string.Empty;
            try {
                unescapedUrl = Uri.UnescapeDataString(url);
            } catch(Exception) {
                try {
                    unescapedUrl = HttpUtility.UrlDecode(url);
                } catch {
                    unescapedUrl = string.Empty;
                }
            }
            return unescapedUrl;
        }

        public static string GetLeftPart(string url) {
            try {
                Uri uri = new Uri(url);
                return uri.GetLeftPart(UriPartial.Authority);
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPOnlineClaimsContext", "GetLeftPart", "'{0}' left part is not valid Uri. '{1}'", url, ex.Message);
            }
            return url;
        }

        /// <summary>
        /// Probes the site anonymously with a new HttpClient that has no cookies or credentials.
        /// 200 and 401 both yield a SiteInformation built from the headers, and 403 yields one with
        /// IncludeFormsAuthHeaders false. Any other status or any exception ends in the
        /// ApplicationException, so every CreateContextAsync overload stops when the site cannot be
        /// reached.
        /// </summary>
        public static async Task<SiteInformation> GetLoginPageUrlAsync(string url) {
            try {
                using(HttpClient client = new HttpClient()) {
                    // SiteInformation later reads the login page from the
                    // X-Forms_Based_Auth_Return_Url header of this probe's response.
                    client.DefaultRequestHeaders.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
                    using(HttpResponseMessage response = await client.GetAsync(url)) {
                        if(response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.OK) {
                            return new SiteInformation(response.Headers);
                        }
                        // This request can sometimes get 403 status when doing msonline claims auth
                        if(response.StatusCode == HttpStatusCode.Forbidden) {
                            return new SiteInformation(response.Headers) {
                                IncludeFormsAuthHeaders = false
                            };
                        }
                    }
                }
            } catch(Exception ex) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPOnlineClaimsContext", "GetLoginPageUrlAsync", "Error in getting login page for {0} : {1}", url, ex.Message);
            }
            throw new ApplicationException(string.Format("Unable to reach the site {0}.", url));
        }

        /// <summary>
        /// A lookup on _allTermSetsCache that gives false and null when the term set has no entry.
        /// </summary>
        public bool TryGetTermSetCache(Guid termSetId, out string value) {
            return _allTermSetsCache.TryGetValue(termSetId, out value);
        }

        /// <summary>
        /// Overwrites any existing value, so the last writer wins under parallel updates.
        /// </summary>
        public void UpdateTermSetCache(Guid termSetId, string value) {
            _allTermSetsCache.AddOrUpdate(termSetId, value, (k, v) => {
                return value;
            });
        }

        /// <summary>
        /// False when the ID had no entry.
        /// </summary>
        public bool TryRemoveTermSetCache(Guid termSetId) {
            string value = null;
            return _allTermSetsCache.TryRemove(termSetId, out value);
        }

        /// <summary>
        /// The first read blocks on the full CSOM walk. It may be null when that walk failed, and
        /// then stays null.
        /// </summary>
        public List<global::Core.Exporting.XTermSet> AllTermSets { get { return _allTermSetsEnumerator.Value; } }

        /// <summary>
        /// Returns the text after the last '|': 'x|y|user@host' gives 'user@host', and a value
        /// without '|' comes back unchanged. A null value throws inside the try and is returned as
        /// null.
        /// </summary>
        public static string GetTrimmedLoginName(string value) {
            try {
                int lastSpecIdx = value.LastIndexOf('|');
                if(lastSpecIdx > -1) {
                    return value.Substring(lastSpecIdx + 1);
                }
                return value;
            } catch(Exception) {

            }
            return value;
        }
        #region Claims Login Dialog

        /// <summary>
        /// Gets claims sign-in cookies either by showing the login page in a WPF WebBrowser window
        /// or by reading the WinINet cookie store directly. Both paths go through GetCookies, which
        /// also keeps the raw header that CookieHeader exposes.
        /// </summary>
        private sealed class ClaimsLoginDialog {

            private const string WR_METHOD_OPTIONS = "OPTIONS";

            private const string FED_AUTH_COOKIE_NAME = "FedAuth";
            private const string CLAIM_HEADER_RETURN_URL = "X-Forms_Based_Auth_Return_Url";
            private const string CLAIM_HEADER_AUTH_REQUIRED = "X-FORMS_BASED_AUTH_REQUIRED";
            private const string WWW_Authenticate = "WWW-Authenticate";
            private const string IIS_Server = "Server";
            private const string SP_Version = "MicrosoftSharePointTeamServices";

            private const string MSG_REQUIRED_SITE_URL = "The Site URL is required.";
            private const string MSG_NOT_CLAIM_SITE = "The requested site does not appear to have claims enabled or the Login Url been set.";

            // Indicates the default size of the pop-up window.
            private const int DEFAULT_POP_UP_WIDTH = 700;
            private const int DEFAULT_POP_UP_HEIGHT = 500;

            #region Variables

            private readonly string _siteUrl;

            private readonly string _loginPageUrl;

            private CookieCollection _cookies;
            private string _cookieHeader;

            #endregion Variables

            #region Constructor

            public ClaimsLoginDialog(string siteUrl, string loginPageUrl) {
                _siteUrl = siteUrl;
                _loginPageUrl = loginPageUrl;
            }

            #endregion Constructor

            #region Public Methods

            /// <summary>
            /// Needs a running WPF Application, because the window is built through its dispatcher.
            /// ShowDialog holds that dispatcher call until the window closes. The window closes
            /// itself once a navigation on the login host yields FedAuth cookies. If the user
            /// closes it first, _cookies stays null and null is returned. Errors are logged, not
            /// thrown.
            /// </summary>
            public async Task<CookieCollection> AuthenticateAsync() {
                // A site whose probe gave no login URL cannot use this window.
                if(string.IsNullOrEmpty(_loginPageUrl)) {
                    throw new ApplicationException(MSG_NOT_CLAIM_SITE);
                }

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => {
                    try {
                        System.Windows.Window loginWindow = new System.Windows.Window();
                        loginWindow.Width = DEFAULT_POP_UP_WIDTH;
                        loginWindow.Height = DEFAULT_POP_UP_HEIGHT;
                        loginWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                        loginWindow.Title = _siteUrl;
                        loginWindow.WindowState = System.Windows.WindowState.Normal;

                        Uri loginPageUri = new Uri(_loginPageUrl);
                        System.Windows.Controls.WebBrowser browser = new System.Windows.Controls.WebBrowser();

                        browser.Navigated += (sender, e) => {
                            // Cookies are read only after navigations on the login page's host;
                            // pages on other hosts do not trigger a read.
                            if(string.Equals(e.Uri.Host, loginPageUri.Host, StringComparison.InvariantCultureIgnoreCase)) {
                                _cookies = this.GetCookies(_loginPageUrl);
                            }
                            if(_cookies != null) {
                                loginWindow.Close();
                            }
                        };

                        // Once cookies are found, any further navigation is cancelled, so the page
                        // stays put until Close takes effect.
                        browser.Navigating += (sender, e) => {
                            if(_cookies != null) {
                                e.Cancel = true;
                            }
                        };

                        // Navigation starts only after Loaded, when the browser is part of the
                        // shown window.
                        loginWindow.Loaded += (sender, e) => {
                            browser.Navigate(_loginPageUrl);
                        };
                        System.Windows.Controls.DockPanel panel = new System.Windows.Controls.DockPanel();
                        panel.Children.Add(browser);
                        loginWindow.Content = panel;

                        // Returns only when the window closes, through the Navigated handler or by
                        // the user.
                        loginWindow.ShowDialog();
                        browser.Dispose();
                        browser = null;

                    } catch(Exception ex) {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPOnlineClaimsContext", "AuthenticateAsync", "Error while getting claim cookie for {0} : {1}", _loginPageUrl, ex.Message);
                    }
                });

                return _cookies;
            }

            /// <summary>
            /// Reads all cookies for the root of url's host, HttpOnly ones included, and accepts
            /// them only if one begins with 'FedAuth'; otherwise the result is null. The accepted
            /// header is kept in _cookieHeader and parsed through a CookieContainer for the same
            /// root.
            /// </summary>
            public CookieCollection GetCookies(string url) {
                if(string.IsNullOrWhiteSpace(url))
                    return null;

                try {
                    Uri authority = new Uri(new Uri(url), "/");

                    string cookieHeader = ClaimsCookieReader.GetCookieHeader(authority.ToString());
                    if(!string.IsNullOrEmpty(cookieHeader) && !string.IsNullOrEmpty(cookieHeader.Split(';').FirstOrDefault(cookie => cookie.Trim().StartsWith(FED_AUTH_COOKIE_NAME)))) {
                        cookieHeader = cookieHeader.Replace(" httponly", string.Empty).Replace(" HttpOnly", string.Empty);

                        _cookieHeader = cookieHeader;
                        CookieContainer cooks = new CookieContainer();
                        cooks.SetCookies(authority, cookieHeader);
                        return cooks.GetCookies(authority);
                    }
                } catch(Exception ex) {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPOnlineClaimsContext", "GetCookies", "Error in getting cookie from browser context for {0} : {1}", url, ex.Message);
                }
                return null;
            }

            public string CookieHeader {
                get {
                    return _cookieHeader;
                }
            }
            #endregion Public Methods
        }

        #endregion

        #region CookieReader

        #region External Methods

        /// <summary>
        /// Wrappers over wininet.dll, which reads the per-user cookie store that the WebBrowser
        /// control also writes to.
        /// </summary>
        private sealed class ClaimsCookieReader {
            private const int INTERNET_COOKIE_HTTPONLY = 0x00002000;
            private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

            /// <summary>
            /// Gets the HTTP Cookie for a give web application including HTTPOnly cookies.
            /// </summary>
            /// <param name="url">The URL to get cookies for.</param>
            /// <returns>The cookie header or empty if there is no cookie returned or the method fails.</returns>
            public static string GetCookieHeader(string url) {
                // The first call uses a 512-character buffer. When that is too small,
                // InternetGetCookieEx fails and writes the needed size into dataSize, and the
                // second call uses a buffer of that size. Null comes back when the size is
                // negative or the second call also fails, as it does when there are no cookies.
                int dataSize = 512;
                StringBuilder cookieData = new StringBuilder(dataSize);
                if(!InternetGetCookieEx(url, null, cookieData, ref dataSize, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero)) {
                    if(dataSize < 0)
                        return null;
                    cookieData = new StringBuilder(dataSize);
                    if(!InternetGetCookieEx(url, null, cookieData, ref dataSize, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
                        return null;
                }
                return cookieData.ToString();
            }

            [DllImport("wininet.dll", SetLastError = true)]
            private static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, int flags, IntPtr pReserved);

            [DllImport("wininet.dll", SetLastError = true)]
            private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

            /// <summary>
            /// Calls InternetSetOption with INTERNET_OPTION_END_BROWSER_SESSION and a null handle;
            /// a failed P/Invoke, such as a missing DLL, gives false.
            /// </summary>
            public static bool EndBrowserSession() {
                bool result = true;
                try {
                    result = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
                } catch(Exception) {
                    result = false;
                }
                return result;
            }
        }
        #endregion External Methods

        #endregion CookieReader

        #region Public Nested Structures

        /// <summary>
        /// Built from a contextinfo reply; its expiry clock starts when this object is constructed.
        /// </summary>
        public sealed class ContextInformation {
            private readonly DateTime _contextTime = DateTime.UtcNow;

            public ContextInformation(XPathDocument document) {
                XPathNavigator navigator = document.CreateNavigator();

                string libraryVersionString = navigator.SelectSingleNode("//d:LibraryVersion", DefaultNamespaces).GetNodeValueOrEmpty();
                if(string.IsNullOrWhiteSpace(libraryVersionString)) {
                    // A reply without LibraryVersion is taken as '15'.
                    this.LibraryVersion = "15";
                } else {
                    this.LibraryVersion = libraryVersionString;
                }
                this.FormDigestValue = navigator.SelectSingleNode("//d:FormDigestValue", DefaultNamespaces).GetNodeValueOrEmpty();
                // A missing FormDigestTimeoutSeconds node makes ValueAsInt throw out of the
                // constructor. GetContextInformationAsync catches that and gives null.
                FormDigestTimeoutSeconds = navigator.SelectSingleNode("//d:FormDigestTimeoutSeconds", DefaultNamespaces).ValueAsInt;
            }

            public string LibraryVersion { get; private set; }

            public string FormDigestValue { get; private set; }

            public double FormDigestTimeoutSeconds { get; private set; }

            public bool IsExpired {
                get {
                    return GetRemainingExpirationSeconds <= 0;
                }
            }

            /// <summary>
            /// Example: a timeout of 1800 with 1000 seconds since construction leaves 800; from
            /// 1800 seconds on, IsExpired is true.
            /// </summary>
            public double GetRemainingExpirationSeconds {
                get {
                    return FormDigestTimeoutSeconds - DateTime.UtcNow.Subtract(_contextTime).TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Holds a digest taken from a response header, which carries no timeout of its own. It
        /// counts as expired 1500 seconds, 1800 minus a 300-second margin, after it was queued.
        /// </summary>
        public sealed class FormDigestCache {
            private readonly DateTime _cacheTime = DateTime.UtcNow;

            public FormDigestCache(string formDigest) {
                this.FormDigestValue = formDigest;
            }

            public string FormDigestValue { get; private set; }

            public bool IsExpired {
                get {
                    return DateTime.UtcNow.Subtract(_cacheTime).TotalSeconds >= (1800 - 300);       // keep 300 seconds buffer
                }
            }
        }

        /// <summary>
        /// Header names are matched ignoring case and only the first value is kept; both properties
        /// stay null when their header is absent.
        /// </summary>
        public sealed class SiteInformation {

            public SiteInformation(HttpResponseHeaders headers) {
                KeyValuePair<string, IEnumerable<string>> loginHeader = headers.FirstOrDefault(h => h.Key.Equals("X-Forms_Based_Auth_Return_Url", StringComparison.InvariantCultureIgnoreCase));
                if(loginHeader.Value != null) {
                    this.LoginPageUrl = loginHeader.Value.FirstOrDefault();
                }

                KeyValuePair<string, IEnumerable<string>> versionHeader = headers.FirstOrDefault(h => h.Key.Equals("MicrosoftSharePointTeamServices", StringComparison.InvariantCultureIgnoreCase));
                if(versionHeader.Value != null) {
                    this.Version = versionHeader.Value.FirstOrDefault();
                }
            }

            public string LoginPageUrl { get; private set; }

            public string Version { get; private set; }

            /// <summary>
            /// Settable so GetLoginPageUrlAsync can mark the 403 case; the CreateContextAsync
            /// overloads copy it to _includeFormsAuthAcceptedHeader.
            /// </summary>
            public bool IncludeFormsAuthHeaders { get; set; }
        }

        public sealed class SpoUserInformation {
            /// <summary>
            /// This constructor's paths start with '//', which search the whole document from its
            /// root, so the navigator's position does not limit which row's values are read.
            /// </summary>
            public SpoUserInformation(XPathNavigator navigator) {
                string accountName = navigator.SelectSingleNode("//d:Key[text()='AccountName']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                string loginName = navigator.SelectSingleNode("//d:Key[text()='UserName']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                string sipaddress = navigator.SelectSingleNode("//d:Key[text()='SipAddress']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                string userProfileId = navigator.SelectSingleNode("//d:Key[text()='UserProfile_GUID']/following-sibling::d:Value", DefaultNamespaces).GetNodeValueOrEmpty();
                this.UserName = accountName;
                this.AccountName = loginName;
                this.SipAddress = sipaddress;
                this.UserProfileId = userProfileId;
            }

            public SpoUserInformation(string userName, string accountName, string sipAddress, string userProfileId) {
                this.UserName = userName;
                this.AccountName = accountName;
                this.SipAddress = sipAddress;
                this.UserProfileId = userProfileId;
            }

            public string UserName { get; private set; }

            public string AccountName { get; private set; }

            public string SipAddress { get; private set; }

            public string UserProfileId { get; private set; }
        }

        public sealed class PersonalSiteInformation {
            public const string UNINITIALIZED_STATE = "0";
            public const string ENQUEUED_STATE = "1";
            public const string CREATED_STATE = "2";
            public const string DELETED_STATE = "3";

            /// <summary>
            /// Each property reads a direct child of the given m:properties node, as
            /// GetPersonalSiteInformation passes it.
            /// </summary>
            public PersonalSiteInformation(XPathNavigator navigator) {
                this.Url = navigator.SelectSingleNode("d:PersonalUrl", DefaultNamespaces).GetNodeValueOrEmpty();
                this.State = navigator.SelectSingleNode("d:Status", DefaultNamespaces).GetNodeValueOrEmpty();
                this.ProfileID = navigator.SelectSingleNode("d:ProfileId", DefaultNamespaces).GetNodeValueOrEmpty();
                this.LoginName = navigator.SelectSingleNode("d:AccountName", DefaultNamespaces).GetNodeValueOrEmpty();
                this.EmailID = navigator.SelectSingleNode("d:Email", DefaultNamespaces).GetNodeValueOrEmpty();
                this.DisplayName = navigator.SelectSingleNode("d:DisplayName", DefaultNamespaces).GetNodeValueOrEmpty();
            }

            public string Url { get; private set; }

            public string State { get; private set; }

            public string ProfileID { get; private set; }

            public string LoginName { get; private set; }

            public string EmailID { get; private set; }

            public string DisplayName { get; private set; }
        }

        #endregion

        #region Private Nested Structures

        /// <summary>
        /// Caches the site's users and groups by ID from the paged SiteUsers feed and answers
        /// lookups from that cache. A lookup with no match falls back to EnsureUser on the server,
        /// at most once per distinct value. _allPrincipalsCache is public and, after a successful
        /// mount, shared with the owning context.
        /// </summary>
        public sealed class SPUserInformationCache {
            private readonly SPOnlineClaimsContext _context;
            /// <summary>
            /// Values already sent to ResolvePrincipal; only the keys are read.
            /// </summary>
            private readonly ConcurrentDictionary<string, int> _allUserLiteralsProcessed;
            public readonly ConcurrentDictionary<int, SPPrincipalCache> _allPrincipalsCache;

            public SPUserInformationCache(SPOnlineClaimsContext context) {
                _context = context;
                _allUserLiteralsProcessed = new ConcurrentDictionary<string, int>();
                _allPrincipalsCache = new ConcurrentDictionary<int, SPPrincipalCache>();
            }

            /// <summary>
            /// Returns false without any request for the EDISC web template. Otherwise two GETs run
            /// in parallel, the site users feed and the UserInfo folder, for the list ID and URL.
            /// All pages of users and groups then load. True only when all of this completes; any
            /// exception is logged and gives false, possibly after Id has been set.
            /// </summary>
            public async Task<bool> MountAsync() {
                bool result = false;
                try {
                    if(_context.Web.WebTemplate.Equals("EDISC", StringComparison.InvariantCultureIgnoreCase) == true) {
                        return false;
                    }
                    Task<XPathDocument> userInfoListDocumentTask = _context.GetDocumentAsync(_context.Web.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/_api/web/siteusers"
                                                                                                , true);
                    Task<XPathDocument> userInfoListFolderDocumentTask = _context.GetDocumentAsync(_context.Web.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/_api/Web/GetFolderByServerRelativeUrl('UserInfo')"
                        , true);
                    await Task.WhenAll(userInfoListDocumentTask, userInfoListFolderDocumentTask).ConfigureAwait(false);
                    XPathNavigator userInfoListNavigator = userInfoListDocumentTask.Result.CreateNavigator();
                    this.Id = userInfoListNavigator.SelectSingleNode("//d:ListProperties/d:Id", DefaultNamespaces).EnsureAvailability("List id not found.").GetNodeValueOrEmpty();
                    XPathNavigator userInfoListFolderNavigator = userInfoListFolderDocumentTask.Result.CreateNavigator();
                    this.ServerRelativeUrl = userInfoListFolderNavigator.SelectSingleNode("//d:ServerRelativeUrl", DefaultNamespaces).EnsureAvailability("List url not found.").GetNodeValueOrEmpty();
                    await this.LoadAllUsersAndGroupsAsync().ConfigureAwait(false);
                    result = true;
                } catch(AggregateException ex) {
                    // Each inner exception is logged and marked handled, so none escapes.
                    ex.Handle(x => {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "MountAsync", x.Message);
                        return true;
                    });
                } catch(Exception ex) {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "MountAsync", ex.Message);
                }
                return result;
            }

            /// <summary>
            /// Follows the feed's next-page link until its href is empty, adding each page's
            /// principals. When the link node is missing, the call on the null result throws; the
            /// catch logs it and stops, keeping the pages already loaded.
            /// </summary>
            private async Task LoadAllUsersAndGroupsAsync() {
                try {
                    String pageURL = this._context.Web.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/_api/Web/SiteUsers";
                    do {
                        var document = await _context.GetDocumentAsync(pageURL, true);
                        var navigator = document.CreateNavigator();
                        this.LoadPrincipals(document);
                        pageURL = navigator.SelectSingleNode("//d:SiteUsers/following-sibling::link[1]", DefaultNamespaces).GetAttribute("href", DefaultNamespaces.DefaultNamespace);
                    } while(!string.IsNullOrWhiteSpace(pageURL));
                } catch(Exception ex) {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "LoadAllUsersAndGroupsAsync", "Error in loading users and groups: {0}", ex.Message);
                }
            }

            /// <summary>
            /// Matches case-insensitively against a snapshot of the cached principals. Auto tries
            /// five fields and skips empty ones, while the other types compare one field. One match
            /// gives Found and several give Multiple. Only NotFound, or an exception that leaves
            /// result null, falls through to ResolvePrincipal. A blank value returns null with no
            /// lookup.
            /// </summary>
            public SPUserQueryResult QueryUserID(string value, SPUserQueryType queryType = SPUserQueryType.Auto) {
                if(string.IsNullOrWhiteSpace(value))
                    return null;
                SPUserQueryResult result = null;
                try {
                    // ConcurrentDictionary.Values copies the values, so principals added while the
                    // query runs are not seen.
                    ICollection<SPPrincipalCache> principals = this._allPrincipalsCache.Values;

                    switch(queryType) {
                        case SPUserQueryType.Auto:

                            result = GetResult(principals.Where(p =>
                                 (!string.IsNullOrEmpty(p.LoginName) && p.LoginName.Equals(value, StringComparison.InvariantCultureIgnoreCase)) ||
                                 (!string.IsNullOrEmpty(p.TrimmedLoginName) && p.TrimmedLoginName.Equals(value, StringComparison.InvariantCultureIgnoreCase)) ||
                                 (!string.IsNullOrEmpty(p.Name) && p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase)) ||
                                 (!string.IsNullOrEmpty(p.Email) && p.Email.Equals(value, StringComparison.InvariantCultureIgnoreCase)) ||
                                 (!string.IsNullOrEmpty(p.Title) && p.Title.Equals(value, StringComparison.InvariantCultureIgnoreCase)))
                            );
                            break;

                        case SPUserQueryType.LoginName:
                            result = GetResult(principals.Where(p => p.LoginName.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                            );
                            break;

                        case SPUserQueryType.TrimmedLoginName:
                            result = GetResult(principals.Where(p => p.TrimmedLoginName.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                            );
                            break;

                        case SPUserQueryType.DisplayName:
                            result = GetResult(principals.Where(p => p.Title.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                            );
                            break;
                        case SPUserQueryType.EmailAddress:
                            result = GetResult(principals.Where(p => p.Email.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                            );
                            break;
                    }
                } catch(Exception ex) {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "QueryUserID", "Error in querying for principal cache member '{0}' : {1}", ex.Message, ex.StackTrace);
                }
                if(result == null || result.Status == SPUserQueryResultStatus.NotFound) {
                    return ResolvePrincipal(value);
                }
                return result;
            }

			public SPPrincipalCache GetPrincipalCacheById(int id) {
				SPPrincipalCache principal = null;
				if (id > 0) {
					this._allPrincipalsCache.TryGetValue(id, out principal);
				}
				return principal;
			}


			private SPUserQueryResult SearchUserID(string value) {
                if(string.IsNullOrWhiteSpace(value))
                    return null;

                IEnumerable<SPPrincipalCache> principals = this._allPrincipalsCache.Values.Where<SPPrincipalCache>((SPPrincipalCache principal) => principal.LoginName.EndsWith("\\" + value, StringComparison.InvariantCultureIgnoreCase) || principal.LoginName.Equals(value, StringComparison.InvariantCultureIgnoreCase) || principal.TrimmedLoginName.Equals(value, StringComparison.InvariantCultureIgnoreCase) || principal.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase) || principal.Email.Equals(value, StringComparison.InvariantCultureIgnoreCase) || principal.Title.Equals(value, StringComparison.InvariantCultureIgnoreCase));
                return this.GetResult(principals);
            }

            /// <summary>
            /// Each Count call enumerates the sequence again, re-running the Where filter. Exactly
            /// one match gives Found with the principal's fields. More than one gives Multiple with
            /// UserId -1. None, a null first element, or an exception gives NotFound with UserId
            /// -1.
            /// </summary>
            private SPUserQueryResult GetResult(IEnumerable<SPPrincipalCache> principals) {
                try {
                    if(principals != null && principals.Count<SPPrincipalCache>() > 0) {
                        SPPrincipalCache principal = principals.FirstOrDefault<SPPrincipalCache>();
                        if(principal == null) {
                            return new SPUserQueryResult() {
                                Status = SPUserQueryResultStatus.NotFound,
                                UserId = -1,
                                PrincipalType = SPPrincipalType.None
                            };
                        } else if(principals.Count<SPPrincipalCache>() == 1) {
                            return new SPUserQueryResult() {
                                Status = SPUserQueryResultStatus.Found,
                                Name = principal.Name,
                                UserName = principal.LoginName,
                                UserId = principal.ID,
                                Email = principal.Email,
                                PrincipalType = principal.Type
                            };
                        } else {
                            return new SPUserQueryResult() {
                                Status = SPUserQueryResultStatus.Multiple,
                                UserId = -1,
                                PrincipalType = SPPrincipalType.None
                            };
                        }
                    } else {
                        return new SPUserQueryResult() {
                            Status = SPUserQueryResultStatus.NotFound,
                            UserId = -1,
                            PrincipalType = SPPrincipalType.None
                        };
                    }
                } catch(Exception ex) {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "GetResult", "Error in getting principal from cache '{0}'", ex.Message);
                    return new SPUserQueryResult() {
                        Status = SPUserQueryResultStatus.NotFound,
                        UserId = -1,
                        PrincipalType = SPPrincipalType.None
                    };
                }
            }

            /// <summary>
            /// Calls EnsureUser through CSOM only the first time this cache sees a given value. A
            /// repeat, even after a failure, returns NotFound without a request. A resolved
            /// principal is added to the cache; when its ID is already present, the existing entry
            /// is kept but the result still reports the resolved data.
            /// </summary>
            private SPUserQueryResult ResolvePrincipal(string value) {
                try {
                    if(_allUserLiteralsProcessed.TryAdd(value, 0)) {
                        using(ClientContext clientContext = _context.CreateClientContext()) {
                            User ensuredUser = clientContext.Web.EnsureUser(value);
                            clientContext.Load(ensuredUser);
                            clientContext.ExecuteQuery();
                            SPPrincipalCache principal = new SPPrincipalCache(ensuredUser);
                            if(!_allPrincipalsCache.TryAdd(principal.ID, principal)) {
                                LogService.ActiveLogWriter.WriteWarning(Guid.Empty, "SPContext", "ResolvePrincipal", "Resolved principal '{0}' : '{1}' but unable to cache the principal as it exists already", principal.LoginName, principal.ID.ToString());
                            }
                            return new SPUserQueryResult() {
                                Status = SPUserQueryResultStatus.Found,
                                Name = principal.Name,
                                UserName = principal.LoginName,
                                UserId = principal.ID,
                                Email = principal.Email,
                                PrincipalType = principal.Type
                            };
                        }
                    }
                } catch(Exception ex) {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "ResolvePrincipal", "Error in resolving and caching principal '{0}' : '{1}'", value, ex.Message);
                }
                return new SPUserQueryResult() {
                    Status = SPUserQueryResultStatus.NotFound,
                    UserId = -1,
                    PrincipalType = SPPrincipalType.None
                };
            }

            public SPOnlineClaimsContext Context {
                get {
                    return _context;
                }
            }

            public string Id { get; private set; }

            public string ServerRelativeUrl { get; private set; }

            /// <summary>
            /// The live dictionary, so writes through this IDictionary change the cache itself.
            /// </summary>
            public IDictionary<int, SPPrincipalCache> ResolvedPrincipals {
                get {
                    return _allPrincipalsCache;
                }
            }

            /// <summary>
            /// An entry that fails to parse is logged by AddPrincipal and skipped without stopping
            /// the page.
            /// </summary>
            private void LoadPrincipals(XPathDocument document) {
                try {
                    XPathNodeIterator iterator = document.CreateNavigator().Select("//entry/content/m:properties", DefaultNamespaces);
                    while(iterator.MoveNext()) {
                        this.AddPrincipal(iterator.Current);
                    }
                } catch(Exception ex) {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "LoadPrincipals", "Error in parsing users and groups document : {0}", ex.Message);
                }
            }

            private void AddPrincipal(XPathNavigator navigator) {
                try {
                    SPPrincipalCache principal = new SPPrincipalCache(navigator);
                    // An ID already present is ignored, so the entry loaded first wins.
                    this._allPrincipalsCache.TryAdd(principal.ID, principal);
                } catch(Exception ex) {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, "SPContext", "AddPrincipal", "Error in parsing principal : {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// One user or group in the cache. TrimmedLoginName holds the claim's last '|' segment, so
        /// a lookup for 'user@host' can match 'x|y|user@host'.
        /// </summary>
        public sealed class SPPrincipalCache {
            public int ID { get; private set; }

            public string Name { get; private set; }

            public string Title { get; private set; }

            public string LoginName { get; private set; }

            public string Email { get; private set; }

            public string TrimmedLoginName { get; private set; }

            public SPPrincipalType Type { get; private set; }

            /// <summary>
            /// Reads one m:properties node of the site users feed. A missing d:Id or
            /// d:PrincipalType node makes ValueAsInt throw, which AddPrincipal logs.
            /// </summary>
            public SPPrincipalCache(XPathNavigator navigator) {
                this.ID = navigator.SelectSingleNode("d:Id", DefaultNamespaces).ValueAsInt;
                this.Name = navigator.SelectSingleNode("d:Title", DefaultNamespaces).GetNodeValueOrEmpty();
                this.Title = navigator.SelectSingleNode("d:LoginName", DefaultNamespaces).GetNodeValueOrEmpty();
                this.LoginName = navigator.SelectSingleNode("d:LoginName", DefaultNamespaces).GetNodeValueOrEmpty();
                this.Email = navigator.SelectSingleNode("d:Email", DefaultNamespaces).GetNodeValueOrEmpty();
                this.Type = (SPPrincipalType)navigator.SelectSingleNode("d:PrincipalType", DefaultNamespaces).ValueAsInt;
                if(!string.IsNullOrEmpty(this.LoginName)) {
                    this.TrimmedLoginName = SPOnlineClaimsContext.GetTrimmedLoginName(this.LoginName);
                } else {
                    this.TrimmedLoginName = string.Empty;
                }
            }

            /// <summary>
            /// Walks the whole iterator and overwrites the properties on each node, so the result
            /// holds the last node's values; an empty iterator leaves them all unset.
            /// </summary>
            public SPPrincipalCache(XPathNodeIterator iterator) {
                while(iterator.MoveNext()) {
                    this.ID = iterator.Current.SelectSingleNode("d:Id", DefaultNamespaces).ValueAsInt;
                    this.Title = iterator.Current.SelectSingleNode("d:LoginName", DefaultNamespaces).GetNodeValueOrEmpty();
                    this.LoginName = iterator.Current.SelectSingleNode("d:LoginName", DefaultNamespaces).GetNodeValueOrEmpty();
                    this.Name = this.LoginName;
                    this.Email = iterator.Current.SelectSingleNode("d:Email", DefaultNamespaces).GetNodeValueOrEmpty();
                    this.Type = (SPPrincipalType)iterator.Current.SelectSingleNode("d:PrincipalType", DefaultNamespaces).ValueAsInt;
                    if(!string.IsNullOrEmpty(this.LoginName)) {
                        this.TrimmedLoginName = SPOnlineClaimsContext.GetTrimmedLoginName(this.LoginName);
                    } else {
                        this.TrimmedLoginName = string.Empty;
                    }
                }
            }

            /// <summary>
            /// Built from a CSOM User after EnsureUser. TrimmedLoginName comes from the claim
            /// login: 'x|y|user@host' gives 'user@host'. When there is no '|', the trimmed value
            /// equals the whole login and is replaced by LoginName, which this constructor fills
            /// from the e-mail.
            /// </summary>
            public SPPrincipalCache(User user) {
                this.ID = user.Id;
                this.Name = user.LoginName;
                this.Title = user.Title;
                this.LoginName = user.Email;
                this.Email = user.Email;
                this.Type = (SPPrincipalType)user.PrincipalType;
                if(!string.IsNullOrEmpty(this.Name)) {
                    this.TrimmedLoginName = SPOnlineClaimsContext.GetTrimmedLoginName(this.Name);
                    if(this.TrimmedLoginName.Equals(Name, StringComparison.InvariantCultureIgnoreCase)) {
                        this.TrimmedLoginName = this.LoginName;
                    }
                } else
                    this.TrimmedLoginName = string.Empty;
            }

            /// <summary>
            /// Chooses by content type ID prefix, ignoring case; a blank ID or any other prefix
            /// gives None.
            /// </summary>
            public static SPPrincipalType GetPrincipalType(string contentTypeId) {
                if(string.IsNullOrWhiteSpace(contentTypeId)) {
                    return SPPrincipalType.None;
                }
                if(contentTypeId.StartsWith("0x010107", StringComparison.InvariantCultureIgnoreCase)) {
                    return SPPrincipalType.User;
                }
                if(contentTypeId.StartsWith("0x010108", StringComparison.InvariantCultureIgnoreCase)) {
                    return SPPrincipalType.SharePointGroup;
                }
                if(contentTypeId.StartsWith("0x010109", StringComparison.InvariantCultureIgnoreCase)) {
                    return SPPrincipalType.SecurityGroup;
                }
                return SPPrincipalType.None;
            }

            /// <summary>
            /// True when the target equals the login name, name, e-mail or title, ignoring case,
            /// checked in that order.
            /// </summary>
            public bool Compare(string targetUser) {
                if(LoginName.Equals(targetUser, StringComparison.InvariantCultureIgnoreCase) ||
                    Name.Equals(targetUser, StringComparison.InvariantCultureIgnoreCase)) {
                    return true;
                }
                if(Email.Equals(targetUser, StringComparison.InvariantCultureIgnoreCase)) {
                    return true;
                }
                if(Title.Equals(targetUser, StringComparison.InvariantCultureIgnoreCase)) {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Needs roleAssignment.Member loaded with LoginName and Title, because CSOM throws
            /// when a property that was not loaded is read. An empty member title never matches.
            /// </summary>
            public bool Compare(RoleAssignment roleAssignment) {
                if(LoginName.Equals(roleAssignment.Member.LoginName, StringComparison.InvariantCultureIgnoreCase)) {
                    return true;
                }
                if(!string.IsNullOrEmpty(roleAssignment.Member.Title) && Title.Equals(roleAssignment.Member.Title, StringComparison.InvariantCultureIgnoreCase)) {
                    return true;
                }
                return false;
            }
        }
        #endregion
    }
}
