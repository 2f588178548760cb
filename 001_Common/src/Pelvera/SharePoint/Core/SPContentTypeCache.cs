using System.Xml.XPath;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.BrivoLix.Core.Utilities;

namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// One content type of a list: its id and name.
    /// </summary>
    public class SPContentTypeCache
    {
        internal SPContentTypeCache(XPathNavigator properties)
        {
            // The id is a complex value whose text sits in StringValue.
            ID = properties.SelectSingleNode("d:Id/d:StringValue", SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty)
                .Value;
            Name = properties.SelectSingleNode("d:Name", SPOnlineClaimsContext.DefaultNamespaces).GetNodeValueOrEmpty();
        }

        /// <summary>
        /// The list's content type id, e.g. "0x0101009D...".
        /// </summary>
        public string ID { get; private set; }

        public string Name { get; private set; }
    }
}
