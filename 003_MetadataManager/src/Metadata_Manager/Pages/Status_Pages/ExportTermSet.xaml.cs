/*
 * Lets the user pick a target folder for a term-set export. The constructor keeps the actions view
 * model and context and binds a new TreeViewItem as DataContext. BrowseButton_Click copies the
 * folder chosen in the Windows Forms folder browser into FileNameTextBox, and UpdateButton_Click
 * looks up the first selected child node of type Term. Each handler logs its exceptions under the
 * same labels.
 */
using Metadata_Manager.UserControls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.Windows.Logging;
using System.Windows.Forms;
using Metadata_Manager.Core;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for ExportTermSet.xaml
    /// </summary>
    public partial class ExportTermSet : Page
    {
        private ActionsViewModel _actionsViewModel;
        private TreeViewItem _settingsModel;
        private readonly SPOnlineClaimsContext _context;

        #region -- Constructors --

        public ExportTermSet(ActionsViewModel actionsViewModel, SPOnlineClaimsContext context)
        {
            try
            {
                InitializeComponent();

                _actionsViewModel = actionsViewModel;
                _context = context;
                _settingsModel = new TreeViewItem();
                this.DataContext = _settingsModel;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(System.Guid.Empty, "Export Term set settings", "Export Term set settings", ex.Message);
            }

        }
        #endregion


        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog FbDialog = new System.Windows.Forms.FolderBrowserDialog();

                // Cancelling or closing the dialog leaves the text box as it was.
                if (FbDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    FileNameTextBox.Text = FbDialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(System.Guid.Empty, "Export Term set settings", "Export Term set settings", ex.Message);
            }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // FirstOrDefault yields null when no Term node is among the child nodes.
                var Term = _actionsViewModel.ChildNodes.Where(c => c.ItemType == Enums.ExplorerItemType.Term).FirstOrDefault();

            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(System.Guid.Empty, "Export Term set settings", "Export Term set settings", ex.Message);
            }
        }
    }
}
