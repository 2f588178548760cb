/*
 * Signs in to the sample site served by the StandIn fixture in each supported way and checks what
 * the resulting SPOnlineClaimsContext reports about its web, user, site and principals. The ways
 * are a forms cookie from GetCookie, a cookie container filled by MsOnlineClaimsHelper through a
 * token service URL, a Windows NetworkCredential, and the Boolean overload. Each test builds its
 * own context. xUnit gives the whole class one StandIn instance, so anything a test writes to the
 * server's data, such as the renamed task list, is still there for later tests in this class. The
 * last test uses no server: it writes a profiles file and reads credentials back through
 * ProfileManagerBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Common;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.SharePoint.Core;
using Pelvera.Windows.Profile_Manager;
using Xunit;

namespace Tests
{
    public class ConnectTests : IClassFixture<StandIn>
    {
        private readonly StandIn _standIn;

        public ConnectTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task FormsSignInCookieConnectsAndReadsTheWebAndItsUsers()
        {
            // The cookie is requested for a URL below the site (the escaped library path), with a
            // claims-format login as the user name, yet the same container then opens a context
            // for the site URL itself.
            Cookie cookie = SPOnlineClaimsContext.GetCookie(_standIn.SiteUrl + "/Shared%20Documents", SPAuthenticationMode.Online,
                new NetworkCredential("i:0#.f|membership|bob@contoso.example", "secret"));
            var cookies = new CookieContainer();
            cookies.Add(cookie);

            SPOnlineClaimsContext context = await SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, cookies);

            Assert.Equal("Sample Site", context.Web.Title);
            Assert.Equal(_standIn.SiteUrl, context.Web.Url);
            Assert.Equal(new Guid("6997ff3e-91cc-4614-9a34-39cbf3a08c58"), context.Web.ID);
            Assert.Equal("i:0#.f|membership|bob@contoso.example", context.LoginName);
            Assert.Equal(SPVersionFamily.SharePoint2016, context.Version);
            // CreateContextAsync also stores the new context in the static CurrentContext;
            // Assert.Same checks that it is this very instance and not a copy.
            Assert.Same(context, SPOnlineClaimsContext.CurrentContext);
            List<SPOnlineClaimsContext.SPPrincipalCache> users = await context.GetSiteUsersAsync();
            Assert.Contains(users, u => u.Name == "Carol Clark");
            // QueryUserID resolves an email address synchronously and returns an object whose
            // UserId is the id of that principal on this site.
            Assert.Equal(9, context.QueryUserID("carol@contoso.example").UserId);
            // SiteUserInfoList is awaited as a property; its ResolvedPrincipals dictionary holds
            // principal objects whose Name is the display name.
            Assert.Contains("Bob Baker", (await context.SiteUserInfoList).ResolvedPrincipals.Values.Select(p => p.Name));
        }

        [Fact]
        public async Task OfficeSignInThroughTheTokenServiceGivesTheUsersCookie()
        {
            // SecurityTokenServiceUrl is static, so pointing it at the server's token endpoint
            // also affects every later MsOnlineClaimsHelper in the process, not only this test.
            MsOnlineClaimsHelper.SecurityTokenServiceUrl = _standIn.Server.BaseUrl + "/extSTS.srf";
            var helper = new MsOnlineClaimsHelper(_standIn.SiteUrl, "i:0#.f|membership|carol@contoso.example", "secret");

            SPOnlineClaimsContext context = await SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, helper.CookieContainer);

            Assert.Equal("i:0#.f|membership|carol@contoso.example", context.LoginName);
            // The user in this test is not a site admin, while the Windows account in the next
            // test is one.
            Assert.False(context.IsSiteAdmin);
        }

        [Fact]
        public async Task WindowsCredentialsConnectAndTheWebGivesRolesTemplatesAndTermSets()
        {
            // The server maps the domain account to a membership claims login, which the context
            // reports as LoginName.
            SPOnlineClaimsContext context = await SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, new NetworkCredential("alice", "secret", "CONTOSO"));

            Assert.Equal("i:0#.f|membership|alice@contoso.example", context.LoginName);
            Assert.True(context.IsSiteAdmin);
            // GetWebAsync is given a list view page deep inside the site and still resolves the
            // web that holds it.
            SPWebCache web = await context.GetWebAsync(_standIn.SiteUrl + "/Shared Documents/Forms/AllItems.aspx");
            Assert.Equal("Sample Site", web.Title);
            // The expected mask is (0x7FFFFFFF << 32) | 0xFFFFFFFF, which is long.MaxValue: every
            // bit set except the sign bit.
            Assert.Contains(await web.RoleDefinitions, r => r.Title == "Full Control" && r.PermissionMask == ((2147483647L << 32) | 4294967295L));
            Assert.Contains(await web.ListTemplates, t => t.Name == "Document Library" && t.BaseType == 1);
            Assert.Contains(await context.Web.WebTemplates, t => t.Title == "Team site");
            // AllTermSets is read without awaiting; the id is the same Regions term set that
            // TaxonomyTests uses as RegionsId.
            Assert.Contains(context.AllTermSets, t => t.Id == new Guid("5506c5a3-5ae4-400f-84b5-d3f3d485723b"));
        }

        [Fact]
        public async Task ASiteBelowTheHostRootGivesItsOwnUserAndAcceptsItsUpdates()
        {
            string projects = _standIn.Server.BaseUrl + "/sites/projects";
            var cookies = new CookieContainer();
            // The cookie is requested for the projects site collection, not the sample site, and
            // the context below is opened at that same URL.
            cookies.Add(SPOnlineClaimsContext.GetCookie(projects, SPAuthenticationMode.Online, new NetworkCredential("i:0#.f|membership|bob@contoso.example", "secret")));

            SPOnlineClaimsContext context = await SPOnlineClaimsContext.CreateContextAsync(projects, cookies);

            // UserID is per site: the same forms user has id 3 here and is a site admin.
            Assert.Equal(3, context.UserID);
            Assert.True(context.IsSiteAdmin);
            var tasks = new Guid("2e8c6a1f-4d93-4b57-a0e2-9c1f7b3d5e86");
            await (await context.Web.GetListByIdAsync(tasks)).UpdateList(new Dictionary<string, string> { { "Title", "Milestones" } });
            // The rename is checked in the server's own data through FindList, not through the
            // client, so the client's cached list object cannot make the check pass.
            Assert.Equal("Milestones", _standIn.Server.Data.FindList(tasks).Title);
        }

        [Fact]
        public async Task AContextWithoutTheSignInDialogKnowsTheVersionAndThePrincipalTypes()
        {
            // This is the Boolean overload called with false, the case the test name calls
            // "without the sign-in dialog"; Version and principal lookups still have to work.
            SPOnlineClaimsContext context = await SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, false);

            Assert.Equal(SPVersionFamily.SharePoint2016, context.Version);
            Assert.Equal(SPPrincipalType.User, context.QueryUserID("carol@contoso.example").PrincipalType);
            // QueryUserID also resolves a group's address and reports its PrincipalType as
            // SecurityGroup instead of User.
            Assert.Equal(SPPrincipalType.SecurityGroup, context.QueryUserID("staff@contoso.example").PrincipalType);
        }

        [Fact]
        public async Task AQuotaOverflowCountsTheStorageAlreadyUsed()
        {
            SPOnlineClaimsContext context = await SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, new NetworkCredential("alice", "secret", "CONTOSO"));

            double needed;
            // The size asked for is 1073741824 minus what the site already stores, plus 100. The
            // test therefore holds only while the site's quota is 1073741824 bytes: the request
            // then overshoots by exactly 100, so needed must come back as 100.
            Assert.True(context.Site.IsQuotaExceeded(1073741824 - context.Site.Storage + 100, out needed));
            Assert.Equal(100, needed, 3);
        }

        [Fact]
        public async Task OneDriveUserWalksGiveEachExternalPersonOfASearchPageOnce()
        {
            SPOnlineClaimsContext context = await SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, new NetworkCredential("alice", "secret", "CONTOSO"));

            var people = new List<string>();
            // Both walks run one after the other and append to the same list, so the expected
            // array holds the two external people once per walk and never twice within a walk.
            await context.EnumerateOneDriveUsers(u => people.Add(u.SipAddress));
            await context.EnumerateOneDriveUsersAndGroups(u => people.Add(u.SipAddress));
            Assert.Equal(new[] { "hank@fabrikam.example", "gina@fabrikam.example", "hank@fabrikam.example", "gina@fabrikam.example" }, people);
        }

        [Fact]
        public async Task AnAddressTheStandInDoesNotServeFailsWithoutHanging()
        {
            // Both addresses must fail with an exception rather than hang. The first is a site
            // path the server does not know, reached with an empty cookie container. The second is
            // port 1 on the loopback address, where nothing listens.
            await Assert.ThrowsAnyAsync<Exception>(() => SPOnlineClaimsContext.CreateContextAsync(_standIn.Server.BaseUrl + "/sites/missing", new CookieContainer()));
            await Assert.ThrowsAnyAsync<Exception>(() => SPOnlineClaimsContext.CreateContextAsync("http://127.0.0.1:1/sites/sample", CredentialCache.DefaultCredentials));
        }

        [Fact]
        public void SavedProfilesGiveTheirPasswordAndOthersTheDefaultCredentials()
        {
            var profiles = new List<SerializedObject>
            {
                new SerializedObject { UserName = "bob", Domain = "CONTOSO", Password = "pa55" },
                new SerializedObject { UserName = "carol", Domain = "CONTOSO" },
            };
            // SerializeSecured writes the list to ProfileManagerBase.ProfilesFilePath, the same
            // file that the lookups below read.
            XmlSerializationManager<List<SerializedObject>>.SerializeSecured(profiles, ProfileManagerBase.ProfilesFilePath);

            // The lookup is written with a lower-case domain and an upper-case account, yet it
            // still finds the stored profile, so the match ignores case. The result is a
            // NetworkCredential that carries the saved password and domain.
            var credential = (NetworkCredential)ProfileManagerBase.GetNetworkCredential("contoso\\BOB");
            Assert.Equal("pa55", credential.Password);
            Assert.Equal("CONTOSO", credential.Domain);
            // A profile saved without a password, and an account with no profile at all, both give
            // back the very DefaultCredentials instance.
            Assert.Same(CredentialCache.DefaultCredentials, ProfileManagerBase.GetNetworkCredential("CONTOSO\\carol"));
            Assert.Same(CredentialCache.DefaultCredentials, ProfileManagerBase.GetNetworkCredential("nobody"));
            // GetProfiles(false) lists each profile as DOMAIN\account, in the order the profiles
            // were saved.
            Assert.Equal(new[] { "CONTOSO\\bob", "CONTOSO\\carol" }, ProfileManagerBase.GetProfiles(false));
        }
    }
}
