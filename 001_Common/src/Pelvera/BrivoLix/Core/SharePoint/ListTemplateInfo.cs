/*
 * Builds a fixed snapshot of one list template from an XML element. It reads each child element in
 * the gp namespace through the shared SPOnlineClaimsContext.DefaultNamespaces resolver. Text
 * fields go through GetNodeValueOrEmpty, while number and flag fields use the navigator's typed
 * conversions.
 */
using System.Xml.XPath;
using Pelvera.BrivoLix.Core.Utilities;

namespace Pelvera.BrivoLix.Core.SharePoint
{
	public class ListTemplateInfo
    {
       
        public readonly string Description;

        public readonly string ImageUrl;

        public readonly string Name;

        /// <summary>
        /// Filled from ValueAsInt, so element text such as "101" becomes 101, and text that is not
        /// an integer makes the constructor throw.
        /// </summary>
        public readonly int BaseType;

        /// <summary>
        /// Read from the element spelled FeatureID. XPath names are case-sensitive, so the query
        /// must keep that spelling even though the field is FeatureId.
        /// </summary>
        public readonly string FeatureId;
 
        /// <summary>
        /// This and the other bool fields use ValueAsBoolean, which follows XML Schema booleans:
        /// "true" or "1" give true, and "false" or "0" give false.
        /// </summary>
        public readonly bool Hidden;

        public readonly bool Unique;
   
        public readonly string InternalName;

        public readonly bool IsCustomTemplate;

        public readonly int ListTemplateTypeKind;

        public readonly bool AllowsFolderCreation;

        public readonly bool OnQuickLaunch;

        /// <summary>
        /// Every query is relative to template, so the navigator must sit on the template element
        /// itself. Each node passes through EnsureAvailability with its own name before its value
        /// is read.
        /// </summary>
        public ListTemplateInfo(XPathNavigator template)
        {
            Description = template.SelectSingleNode("gp:Description", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:Description").GetNodeValueOrEmpty();
            ImageUrl = template.SelectSingleNode("gp:ImageUrl", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:ImageUrl").GetNodeValueOrEmpty();
            Name = template.SelectSingleNode("gp:Name", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:Name").GetNodeValueOrEmpty();
            BaseType = template.SelectSingleNode("gp:BaseType", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:BaseType").ValueAsInt;
            ListTemplateTypeKind = template.SelectSingleNode("gp:ListTemplateTypeKind", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:ListTemplateTypeKind").ValueAsInt;
            FeatureId = template.SelectSingleNode("gp:FeatureID", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:FeatureID").GetNodeValueOrEmpty();
            Hidden = template.SelectSingleNode("gp:Hidden", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:Hidden").ValueAsBoolean;
            AllowsFolderCreation = template.SelectSingleNode("gp:AllowsFolderCreation", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:AllowsFolderCreation").ValueAsBoolean;
            OnQuickLaunch = template.SelectSingleNode("gp:OnQuickLaunch", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:OnQuickLaunch").ValueAsBoolean;
            Unique = template.SelectSingleNode("gp:Unique", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:Unique").ValueAsBoolean;
            IsCustomTemplate = template.SelectSingleNode("gp:IsCustomTemplate", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:IsCustomTemplate").ValueAsBoolean;
            InternalName = template.SelectSingleNode("gp:InternalName", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:InternalName").GetNodeValueOrEmpty();
        }
    }
}
