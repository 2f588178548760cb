namespace Pelvera.BrivoLix.Core.SharePoint
{
    /// <summary>
    /// REST addresses of the web and site caches; {0} is the web's server-relative URL without
    /// its trailing slash, {1} the web's language.
    /// </summary>
    public static class SPUri
    {
        public const string Web = "{0}/_api/web";
        public const string RoleDefinitions = "{0}/_api/web/RoleDefinitions";
        public const string SpSiteTimeZone = "{0}/_api/web/RegionalSettings/TimeZone";
        public const string WebTemplateApi = "{0}/_api/web/GetAvailableWebTemplates(lcid={1})";
        public const string WebTemplateApiWOLanguage = "{0}/_api/web/GetAvailableWebTemplates";
        public const string ListTemplateApi = "{0}/_api/web/ListTemplates";
        public const string SiteProperties = "{0}/_api/site";
        public const string SiteQuota = "{0}/_api/site/Usage";
    }
}
