/*
 * Backs a WPF page for exporting metadata: it keeps the actions view model and claims context it
 * is given, binds a new TreeViewItem as the page's data context, and lets the user pick a target
 * folder. Two radio buttons decide whether only the latest version is exported. Errors in
 * construction and browsing are logged with an empty Guid, and the page carries on.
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
    /// Interaction logic for ExportMetadataUpdatePage.xaml
    /// </summary>
    public partial class ExportMetadataUpdatePage : Page
    {
        #region Application Variables
        /// <summary>
        /// ActionViewModel from ActionsPage
        /// <remarks>SPWeb or SPList</remarks>
        /// </summary>
        ActionsViewModel _actionsViewModel;

        /// <summary>
        /// Data context of the page.
        /// </summary>
        TreeViewItem _settingsModel;
        /// <summary>
        /// Claims context supplied by the caller; it is set once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly SPOnlineClaimsContext _context;

        /// <summary>
        /// Starts false and changes only when one of the two radio buttons raises its Checked
        /// event.
        /// </summary>
        public bool IsLatestVersionOnly { get; set; }
        #endregion
        #region Events/Constructors
        public ExportMetadataUpdatePage(ActionsViewModel actionsViewModel, string jobFolder,SPOnlineClaimsContext context)
        {
            try
            {
                InitializeComponent();
                _actionsViewModel = actionsViewModel;
                this._context = context;
                _settingsModel = new TreeViewItem();
                // Bindings in the page's XAML resolve against this empty TreeViewItem.
                this.DataContext = _settingsModel;
            }
            catch (Exception ex)
            {
                // If InitializeComponent throws, the fields after it stay null, and the page is
                // still returned to the caller.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ExportMetadataPage", "ExportMetadataPage", new string[] { ex.Message });
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new System.Windows.Forms.FolderBrowserDialog();
                // The path is written only when the dialog returns OK, so cancelling keeps any
                // earlier folder in the text box.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Filenametextbox.Text = dialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ExportMetadataPage", "BrowseButton_Click", new string[] { ex.Message });
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void RdbAllVersions_Checked(object sender, RoutedEventArgs e)
        {
            // The all-versions and latest-only radio buttons are read as opposites, so each
            // Checked handler sets the flag one way.
            IsLatestVersionOnly = false;
        }

        private void RdbLatest_Checked(object sender, RoutedEventArgs e)
        {
            IsLatestVersionOnly = true;
        }
        #endregion
    }
}
