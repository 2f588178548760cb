using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Metadata_Manager.UserControls;
using Pelvera.Windows.Logging;
using static Common.FileReader;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// Interaction logic for BulkItemUpdatePage.xaml: the workbook, its sheet and the columns a
    /// bulk metadata update takes its values from.
    /// </summary>
    public partial class BulkItemUpdatePage : Page
    {
        #region Application Variables

        ActionsViewModel _actionsViewModel;
        string _jobFolder;
        string _userName;

        #endregion

        #region Events/Constructors

        public BulkItemUpdatePage(ActionsViewModel actionsViewModel, string jobFolder, string userName)
        {
            try
            {
                InitializeComponent();
                _actionsViewModel = actionsViewModel;
                _jobFolder = jobFolder;
                _userName = userName;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "BulkItemUpdatePage", "BulkItemUpdatePage", ex.Message);
            }
        }

        /// <summary>
        /// Takes a workbook and lists its sheets; the first sheet is selected, which lists its
        /// columns.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                if (openFileDialog.ShowDialog() == true)
                {
                    Filenametextbox.Text = openFileDialog.FileName;
                    cmbMetadata.ItemsSource = FileInfoFetcher.GetSheetNames(openFileDialog.FileName).Select(name => new MetadataSheet() { SheetName = name }).ToList();
                    cmbMetadata.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "BulkItemUpdatePage", "BrowseButton_Click", ex.Message);
            }
        }

        /// <summary>
        /// Lists the header columns of the chosen sheet, each checked.
        /// </summary>
        private void cmbMetadata_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var sheet = cmbMetadata.SelectedItem as MetadataSheet;
                var columns = new ObservableCollection<MetadataColumn>();
                if (sheet != null && FileInfoFetcher.IsValidMetadataTable(Filenametextbox.Text, sheet.SheetName, true))
                {
                    foreach (DataColumn column in FileInfoFetcher.ExtractedMetadataTable().Columns)
                    {
                        columns.Add(new MetadataColumn() { ColumnName = column.ColumnName, IsVisible = true });
                    }
                }
                lstMetadataColumns.ItemsSource = columns;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "BulkItemUpdatePage", "cmbMetadata_SelectionChanged", ex.Message);
            }
        }

        #endregion
    }

    #region -- Sheet and column models

    /// <summary>
    /// One sheet of the metadata workbook.
    /// </summary>
    public class MetadataSheet
    {
        public string SheetName { get; set; }
    }

    /// <summary>
    /// One column of the chosen sheet; IsVisible is whether the update takes it.
    /// </summary>
    public class MetadataColumn : ViewModelBase
    {
        private bool _isVisible;

        public string ColumnName { get; set; }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }
    }

    #endregion
}
