// Stand-in for Microsoft's SharePoint CSOM client (Microsoft.SharePoint.Client.UserProfiles and
// Microsoft.Online.SharePoint.TenantAdministration), which no registry here serves: personal-site
// requests and site-admin grants, with only the members the project calls. Each member only queues
// work; ExecuteQuery carries it to the SharePoint stand-in, which records it in its data.
using Microsoft.SharePoint.Client;

namespace Microsoft.SharePoint.Client.UserProfiles
{
    public sealed class ProfileLoader : ClientObject
    {
        ProfileLoader(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public static ProfileLoader GetProfileLoader(ClientRuntimeContext context)
        {
            return new ProfileLoader(context, context.NewPath("Static", "ProfileLoader"));
        }

        /// <summary>Asks for personal sites for these e-mail addresses (the stand-in records them).</summary>
        public void CreatePersonalSiteEnqueueBulk(string[] emailIDs) { Call("CreatePersonalSiteEnqueueBulk", new object[] { emailIDs }); }
    }
}

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public sealed class Tenant : ClientObject
    {
        public Tenant(ClientRuntimeContext context) : base(context, context.NewPath("Static", "Tenant")) { }

        /// <summary>Makes the user (added from the directory if needed) a site collection admin of
        /// the site at siteUrl, or takes that away. ExecuteQuery fails for an unknown site or user.</summary>
        public void SetSiteAdmin(string siteUrl, string loginName, bool isSiteAdmin) { Call("SetSiteAdmin", siteUrl, loginName, isSiteAdmin); }
    }
}
