/*
 * Backs a WPF page for importing a term set. It keeps the actions view model and claims context,
 * lets the user choose an .xlsx workbook through an open-file dialog, and on Update looks up the
 * first site node among the selected child nodes. Every handler logs exceptions instead of
 * rethrowing them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Pelvera.Windows.Logging;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for ImportTermSet.xaml
    /// </summary>
    public partial class ImportTermSet : Page
    {
        ActionsViewModel _actionsViewModel;
        TreeViewItem _settingsModel;
        /// <summary>
        /// Claims context passed in by the caller; it is assigned only in the constructor.
        /// </summary>
        private readonly SPOnlineClaimsContext _context;

        #region Events/Constructors
        public ImportTermSet(ActionsViewModel actionsViewModel, SPOnlineClaimsContext context)
        {
            try
            {
                InitializeComponent();
                _actionsViewModel = actionsViewModel;
                    this._context = context;
                _settingsModel = new TreeViewItem();
                this.DataContext = _settingsModel;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ImportTermSet", "ImportTermSet", new string[] { ex.Message });
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                // The filter lists only .xlsx files, so the dialog offers Excel workbooks alone.
                openFileDialog.Filter = "Exported Excel Workbook (*.xlsx)|*.xlsx";

                bool? browsed = openFileDialog.ShowDialog();
                // ShowDialog returns a nullable bool, and only true counts as a chosen file; false
                // or null leaves the text box as it was.
                if (browsed == true)
                {
                    FileNameTextBox.Text = openFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ImportTermSet", "BrowseButton_Click", new string[] { ex.Message });
            }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // FirstOrDefault gives null when none of the child nodes is an SPWeb.
                var spWeb = _actionsViewModel.ChildNodes.Where(c => c.ItemType == ItemType.SPWeb).FirstOrDefault();
            }
            catch(Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ImportTermSet", "UpdateButton_Click", new string[] { ex.Message });
            }
        }
        #endregion
    }
}
