using System;
using System.Xml.XPath;

namespace Pelvera.BrivoLix.Core.Utilities
{
    /// <summary>
    /// XPath expressions, role-definition values and log texts of the web and site caches. The
    /// expressions read the REST answers, whose properties sit in the OData "d" namespace under
    /// each entry's m:properties.
    /// </summary>
    public static class ConstantsResources
    {
        public const string DefaultEntry = "//entry/content/m:properties";
        public const string Name = "d:Name";
        public const string Title = "d:Title";
        public const string Description = "d:Description";

        public const string RoleDefinitionHidden = "d:Hidden";
        public const string RoleDefinitionOrder = "d:Order";
        public const string RoleDefinitionType = "d:RoleTypeKind";
        public const string RoleDefinitionPermissionMask1 = "d:BasePermissions/d:High";
        public const string RoleDefinitionPermissionMask2 = "d:BasePermissions/d:Low";

        // Role type kinds as SharePoint numbers them.
        public const string RoleTypeReader = "2";
        public const string RoleTypeContributor = "3";
        public const string RoleTypeWebDesigner = "4";
        public const string RoleTypeAdministrator = "5";
        public const string RoleTypeQuickEditor = "6";
        public const string RoleTypeRestrictedReader = "7";

        public const string SPReader = "Read";
        public const string SPContributor = "Contribute";
        public const string SPWebDesigner = "Design";
        public const string SPSiteAdmin = "Full Control";
        public const string SPQuickEditor = "Edit";
        public const string SPRestrictedReader = "Restricted Read";
        public const string RoleTypeReaderDescription = "Can view pages and list items and download documents.";
        public const string RoleTypeContributorDescription = "Can view, add, update, and delete list items and documents.";
        public const string RoleTypeWebDesignDescription = "Can view, add, update, delete, approve, and customize.";
        public const string RoleTypeAdministratorDescription = "Has full control.";
        public const string RoleTypeQuickEditorDescription = "Can add, edit and delete lists; can view, add, update and delete list items and documents.";
        public const string RoleRestrictedReaderDescription = "Can view pages and documents, but cannot view historical versions or user permissions.";

        /// <summary>
        /// Stripped from a web's time zone description before it is matched with the machine's
        /// time zone names: the "(UTC) " offset prefix of the zero-offset zone.
        /// </summary>
        public const string SpTime = "(UTC) ";

        public const string ModuleName = "SPSiteCache";
        public const string DrivesWebTemplates = "SPWebCache";
        public const string GetWebTemplateInfoException = "Unable to read the web templates.";
        public const string GetWebTemplateInfoExceptionFirst = "Unable to read a web template.";
        public const string GetListTemplateInfoException = "Unable to read the list templates.";
        public const string GetTimeZoneDescriptionException = "Unable to read the web's time zone.";
        public const string GetTimeZoneInfoException = "Unable to match the web's time zone.";
        public const string SPDrivesIsQuotaExceededException = "Unable to read the site quota.";
        public const string SPSiteCacheServerException = "Unable to change the site collection administrators.";

        public static class SpXPath
        {
            public const string Id = "d:Id";
            public const string Title = "d:Title";
            public const string ApplicationUrl = "d:Url";
            public const string ServerRelativeUrl = "d:ServerRelativeUrl";
            public const string UIVersionString = "d:UIVersion";
            public const string WebTemplate = "d:WebTemplate";
            public const string WebLanguage = "d:Language";
            public const string Quota = "//d:Usage";
            public const string Storage = "d:Storage";
            public const string StoragePercentageUsed = "d:StoragePercentageUsed";
        }

        public static class Reserved
        {
            public const string AvailabilityException = "A required property is missing from the SharePoint answer.";
        }
    }

    public static class XPathNavigatorExtensions
    {
        /// <summary>
        /// Gives the node back, or throws with the message when the query found nothing.
        /// </summary>
        public static XPathNavigator EnsureAvailability(this XPathNavigator navigator, string message)
        {
            if (navigator == null)
            {
                throw new InvalidOperationException(message);
            }
            return navigator;
        }

        public static string GetNodeValueOrEmpty(this XPathNavigator navigator)
        {
            return navigator == null ? string.Empty : navigator.Value;
        }

        /// <summary>
        /// Wraps the text in single quotes, doubling the quotes inside, as an OData string literal.
        /// </summary>
        public static string Quoted(this string text)
        {
            return string.Format("'{0}'", text.Replace("'", "''"));
        }
    }
}
