// Stand-in for a SharePoint server, which can't be had here: the REST (_api) answers about the web,
// the site collection and its users that the project's connect path reads: web properties, current
// user, site users (paged), folders, context info (form digest), role definitions, web and list
// templates, time zone, site properties and usage. Answers are computed from the loaded data.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public partial class SharePointStandIn
    {
        /// <summary>The web. $select and $filter are not applied: every property is answered.</summary>
        [Route("GET", "/_api/web/?")]
        Reply RestWeb(Req r)
        {
            Web web = r.Web;
            return Atom.Answer(r, Atom.Entry(r, "SP.Web", "Web", Atom.Props(web,
                "Id:Guid", "Title", "Description", "Language:Int32", "WebTemplate", "Configuration:Int16",
                "UIVersion:Int32", "Created:DateTime")
                .Concat(new[]
                {
                    Atom.P("Url", r.AbsoluteUrl(web.Url)),
                    Atom.P("ServerRelativeUrl", web.Url),
                    Atom.P("IsRootWeb", web == web.Site.RootWeb),
                })));
        }

        [Route("GET", "/_api/site/?")]
        Reply RestSite(Req r)
        {
            Site site = r.Web.Site;
            // Only Id, Url, ServerRelativeUrl and ReadOnly are answered here, whatever the request
            // asks for, while SharePoint's SP.Site entry carries many more properties; a caller
            // that reads any other site property finds nothing in this stub's answer.
            return Atom.Answer(r, Atom.Entry(r, "SP.Site", "Site", new[]
            {
                Atom.P("Id", site.Id),
                Atom.P("Url", r.AbsoluteUrl(site.Url)),
                Atom.P("ServerRelativeUrl", site.Url),
                Atom.P("ReadOnly", site.Bool("ReadOnly")),
            }));
        }

        /// <summary>Storage used (bytes of files and file versions) against the site's StorageMaximumLevel.</summary>
        [Route("GET", "/_api/site/usage")]
        Reply RestSiteUsage(Req r)
        {
            Site site = r.Web.Site;
            long used = site.StorageUsed, max = site.Long("StorageMaximumLevel");
            // In this stub Bandwidth, DiscussionStorage, Hits and Visits are fixed at 0, while
            // SharePoint reports them from the site's usage data; only Storage and
            // StoragePercentageUsed follow the loaded data, and the percentage is 0 when the site
            // gives no StorageMaximumLevel.
            return Atom.Answer(r, Atom.Complex("Usage", "SP.UsageInfo",
                Atom.P("Bandwidth", 0L), Atom.P("DiscussionStorage", 0L), Atom.P("Hits", 0L),
                Atom.P("Storage", used),
                Atom.P("StoragePercentageUsed", max > 0 ? (double)used / max : 0d),
                Atom.P("Visits", 0L)));
        }

        [Route("GET", "/_api/web/currentuser")]
        Reply RestCurrentUser(Req r)
        {
            Principal user = CurrentUser(r);
            if (user == null) return Reply.Error(404, "System.UnauthorizedAccessException", "The site has no users.");
            return Atom.Answer(r, UserEntry(r, user));
        }

        /// <summary>
        /// Site users and security groups, paged by $skip/$top. After the entries the feed carries
        /// d:ListProperties (the User Information List's Id and Title), d:SiteUsers (the count) and a
        /// link rel="next" whose href names the next page, empty on the last page.
        /// </summary>
        [Route("GET", "/_api/web/siteusers")]
        Reply RestSiteUsers(Req r)
        {
            Site site = r.Web.Site;
            Principal[] all = site.Users.Where(u => u.PrincipalType != 8).OrderBy(u => u.Id).ToArray();
            int skip = ParseInt(r.Query["$skip"], 0), top = ParseInt(r.Query["$top"], PageSize);
            XElement feed = Atom.Feed(r, "Web/SiteUsers", all.Skip(skip).Take(top).Select(u => UserEntry(r, u)));
            SPList userInfo = site.RootWeb.Lists.FirstOrDefault(l => l.Int("BaseTemplate") == 112);
            feed.Add(new XElement(Atom.D + "ListProperties",
                Atom.P("Id", userInfo == null ? Guid.Empty : userInfo.Id),
                Atom.P("Title", userInfo == null ? "" : userInfo.Title)));
            feed.Add(Atom.P("SiteUsers", all.Length));
            XElement next = new XElement("link", new XAttribute("rel", "next"));
            if (skip + top < all.Length)
                next.Add(new XAttribute("href", Atom.ApiBase(r) + "Web/SiteUsers?$skip=" + (skip + top) + "&$top=" + top));
            feed.Add(next);
            return Atom.Answer(r, feed);
        }

        XElement UserEntry(Req r, Principal user)
        {
            return Atom.Entry(r, "SP.User", "Web/GetUserById(" + user.Id + ")", new[]
            {
                Atom.P("Id", user.Id),
                Atom.P("IsHiddenInUI", user.Bool("IsHiddenInUI")),
                Atom.P("LoginName", user.LoginName),
                Atom.P("Title", user.Title),
                Atom.P("PrincipalType", user.PrincipalType),
                Atom.P("Email", user.Email),
                Atom.P("IsSiteAdmin", user.Bool("IsSiteAdmin")),
            });
        }

        /// <summary>
        /// A folder by server-relative or web-relative URL: a list's root folder or a folder item.
        /// "UserInfo" names the User Information List's root folder, as SharePoint's list APIs accept it.
        /// </summary>
        [Route("GET", "/_api/web/getfolderbyserverrelativeurl\\('(?<url>.*)'\\)")]
        Reply RestFolder(Req r)
        {
            string url = r.Match.Groups["url"].Value.Replace("''", "'");
            if (!url.StartsWith("/")) url = r.Web.Url.TrimEnd('/') + "/" + url;
            url = url.TrimEnd('/');
            foreach (SPList list in r.Web.Lists)
            {
                bool userInfo = url.Equals(r.Web.Url.TrimEnd('/') + "/UserInfo", StringComparison.OrdinalIgnoreCase) && list.Int("BaseTemplate") == 112;
                if (userInfo || url.Equals(list.RootFolderUrl, StringComparison.OrdinalIgnoreCase))
                    return FolderEntry(r, list.RootFolderUrl, list.Items.Count(i => i["FileDirRef"] == list.RootFolderUrl));
                Item folder = list.Items.FirstOrDefault(i => i.IsFolder && url.Equals(i["FileRef"], StringComparison.OrdinalIgnoreCase));
                if (folder != null)
                    return FolderEntry(r, folder["FileRef"], list.Items.Count(i => i["FileDirRef"] == folder["FileRef"]));
            }
            return Reply.Error(404, "System.IO.FileNotFoundException", "File Not Found: " + url);
        }

        Reply FolderEntry(Req r, string url, int itemCount)
        {
            return Atom.Answer(r, Atom.Entry(r, "SP.Folder", "Web/GetFolderByServerRelativeUrl('" + url.Replace("'", "''") + "')", new[]
            {
                Atom.P("Exists", true),
                Atom.P("ItemCount", itemCount),
                Atom.P("Name", url.Substring(url.LastIndexOf('/') + 1)),
                Atom.P("ServerRelativeUrl", url),
            }));
        }

        /// <summary>A form digest made from the site id and the time; updates accept only a digest of their own site.</summary>
        [Route("POST", "/_api/contextinfo")]
        Reply RestContextInfo(Req r)
        {
            int timeout = 1800;
            string time = DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " -0000";
            string digest = FormDigest(r.Web.Site, time);
            string[] v = Data.Version.Split('.');
            return Atom.Answer(r, Atom.Complex("GetContextWebInformation", "SP.ContextWebInformation",
                Atom.P("FormDigestTimeoutSeconds", timeout),
                Atom.P("FormDigestValue", digest),
                Atom.P("LibraryVersion", v.Length == 4 ? v[0] + "." + v[1] + "." + v[3] + ".1000" : Data.Version),
                Atom.P("SiteFullUrl", r.AbsoluteUrl(r.Web.Site.Url)),
                Atom.Complex("SupportedSchemaVersions", "Collection(Edm.String)",
                    new XElement(Atom.D + "element", "14.0.0.0"), new XElement(Atom.D + "element", "15.0.0.0")),
                Atom.P("WebFullUrl", r.AbsoluteUrl(r.Web.Url))));
        }

        [Route("GET", "/_api/web/roledefinitions")]
        Reply RestRoleDefinitions(Req r)
        {
            return Atom.Answer(r, Atom.Feed(r, "Web/RoleDefinitions", r.Web.Site.RoleDefinitions.Select(d =>
                Atom.Entry(r, "SP.RoleDefinition", "Web/RoleDefinitions(" + d["Id"] + ")",
                    new[] { Atom.Complex("BasePermissions", "SP.BasePermissions", Atom.Props(d, "High:Int64", "Low:Int64").ToArray()) }
                    .Concat(Atom.Props(d, "Description", "Hidden:Boolean", "Id:Int32", "Name", "Order:Int32", "RoleTypeKind:Int32"))))));
        }

        /// <summary>Web templates of the given lcid; all languages without lcid, with lcid=0 or with
        /// doIncludeCrossLanguage=true.</summary>
        [Route("GET", "/_api/web/getavailablewebtemplates(\\((?<args>[^)]*)\\))?")]
        Reply RestWebTemplates(Req r)
        {
            string args = r.Match.Groups["args"].Value.Replace(" ", "");
            System.Text.RegularExpressions.Match lcid = System.Text.RegularExpressions.Regex.Match(args, "lcid=(\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            int language = lcid.Success ? int.Parse(lcid.Groups[1].Value) : 0;
            bool all = language == 0 || args.IndexOf("doIncludeCrossLanguage=true", StringComparison.OrdinalIgnoreCase) >= 0;
            return Atom.Answer(r, Atom.Feed(r, "Web/GetAvailableWebTemplates", r.Web.Site.WebTemplates
                .Where(t => all || t.Int("Lcid") == language)
                .Select(t => Atom.Entry(r, "SP.WebTemplate", "Web/GetAvailableWebTemplates(lcid=" + t.Int("Lcid") + ")('" + t["Name"] + "')",
                    Atom.Props(t, "Description", "DisplayCategory", "Id:Int32", "ImageUrl", "IsHidden:Boolean",
                        "IsRootWebOnly:Boolean", "IsSubWebOnly:Boolean", "Lcid:Int32", "Name", "Title")))));
        }

        /// <summary>List templates; the feature id is answered as d:FeatureID, the spelling the project reads.</summary>
        [Route("GET", "/_api/web/listtemplates")]
        Reply RestListTemplates(Req r)
        {
            return Atom.Answer(r, Atom.Feed(r, "Web/ListTemplates", r.Web.Site.ListTemplates.Select(t =>
                Atom.Entry(r, "SP.ListTemplate", "Web/ListTemplates('" + t["Name"] + "')",
                    Atom.Props(t, "AllowsFolderCreation:Boolean", "BaseType:Int32", "Description", "FeatureID:Guid",
                        "Hidden:Boolean", "ImageUrl", "InternalName", "IsCustomTemplate:Boolean", "ListTemplateTypeKind:Int32",
                        "Name", "OnQuickLaunch:Boolean", "Unique:Boolean")))));
        }

        [Route("GET", "/_api/web/regionalsettings/timezone")]
        Reply RestTimeZone(Req r)
        {
            Entity tz = r.Web.TimeZone;
            return Atom.Answer(r, Atom.Entry(r, "SP.TimeZone", "Web/RegionalSettings/TimeZone",
                Atom.Props(tz, "Description", "Id:Int32").Concat(new[]
                {
                    Atom.Complex("Information", "SP.TimeZoneInformation",
                        Atom.Props(tz, "Bias:Int32", "DaylightBias:Int32", "StandardBias:Int32").ToArray())
                })));
        }

        static string FormDigest(Site site, string time)
        {
            byte[] hash;
            using (SHA1 sha = SHA1.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(site.Id + "|" + time));
            return "0x" + BitConverter.ToString(hash).Replace("-", "") + "," + time;
        }

        static int ParseInt(string text, int fallback)
        {
            int v;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }
    }
}
