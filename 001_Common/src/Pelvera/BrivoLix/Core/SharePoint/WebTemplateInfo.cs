/*
 * Holds the descriptive text of one web template, either parsed from an XML element's
 * gp-namespaced children or passed in directly by code in the same assembly. All fields are
 * readonly, so values are fixed once constructed.
 */
using System.Xml.XPath;
using Pelvera.BrivoLix.Core.Utilities;

namespace Pelvera.BrivoLix.Core.SharePoint
{
	public class WebTemplateInfo
    {
        public readonly string Description;

        public readonly string DisplayCategory;

        public readonly string Id;

        public readonly string ImageUrl;

        public readonly string Name;

        public readonly string Title;

        /// <summary>
        /// All six values are text read through GetNodeValueOrEmpty, and each node first passes
        /// through EnsureAvailability with its own element name.
        /// </summary>
        public WebTemplateInfo(XPathNavigator template)
        {
            Id = template.SelectSingleNode("gp:Id", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:Id").GetNodeValueOrEmpty();
            Description = template.SelectSingleNode("gp:Description", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:Description").GetNodeValueOrEmpty();
            DisplayCategory = template.SelectSingleNode("gp:DisplayCategory", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:DisplayCategory").GetNodeValueOrEmpty();
            ImageUrl = template.SelectSingleNode("gp:ImageUrl", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:ImageUrl").GetNodeValueOrEmpty();
            Name = template.SelectSingleNode("gp:Name", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:Name").GetNodeValueOrEmpty();
            Title = template.SelectSingleNode("gp:Title", SPOnlineClaimsContext.DefaultNamespaces).EnsureAvailability("gp:Title").GetNodeValueOrEmpty();
        }

        /// <summary>
        /// Parameters run alphabetically, not in field order, so a caller wanting Id "x" and Title
        /// "y" passes "x" third and "y" last.
        /// </summary>
        internal WebTemplateInfo(string _description, string _displayCategory, string _id, string _imageURL, string _name, string _title)
        {
          Id = _id;
          Description = _description;
          DisplayCategory = _displayCategory;
          ImageUrl = _imageURL;
          Name = _name;
          Title = _title;
        }
    }
}
