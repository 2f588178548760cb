using System.Windows.Controls;
using Metadata_Manager.Pages.Status_Pages;
using Pelvera.BrivoLix.Core.SharePoint;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// The copy target picker: the move page's tree of stores, groups and term sets, read under
    /// the copy name.
    /// </summary>
    public class CopyTermSet : MoveTermSet
    {
        public CopyTermSet(ActionsViewModel actionsViewModel, SPOnlineClaimsContext context, TreeViewItem selectedItem)
            : base(actionsViewModel, context, selectedItem)
        {
        }

        public TreeView CopyTaxTreeView
        {
            get { return MoveTaxTreeView; }
        }
    }
}
