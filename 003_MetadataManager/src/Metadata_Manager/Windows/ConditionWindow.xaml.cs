using Metadata_Manager.Pages;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Pelvera.SharePoint.Core;

namespace Metadata_Manager.Windows
{
    /// <summary>
    /// Interaction logic for ConditionWindow.xaml
    /// </summary>
    public partial class ConditionWindow : Window
    {

        #region Variables

        /// <summary>
        /// Variables
        /// </summary>
        AnalyzeViewModel model;
        ActionsViewModel _actionsViewModel;
        ObservableCollection<string> _fields = new ObservableCollection<string>();
        #endregion

        #region properties
        /// <summary>
        /// 0 = unused fields, 1 = frequently used fields, 2 = fields matching the conditions.
        /// Starts at 0, which matches RdbUnused being checked in XAML.
        /// </summary>
        public int AnalyzeOption { get; set; }
        /// <summary>
        /// Stays null until OK is pressed; only OkBtn_Click assigns it.
        /// </summary>
        public ObservableCollection<ConditionItem> ConditionItems { get; set; }
        #endregion

        #region AdvancedFilter
        /// <summary>
        /// Constructor Mehtod initializing the model and ActionViewModel.
        /// </summary>
        /// <param name="actionsViewModel">ActionViewModel</param>
        /// <param name="analyseviewModel">AnalyzeViewModel</param>
        public ConditionWindow(ActionsViewModel actionsViewModel, AnalyzeViewModel analyseviewModel)
        {
            _actionsViewModel = actionsViewModel;
            model = analyseviewModel;
            InitializeComponent();
        }

        /// <summary>
        /// Loaded event of the window. Shows the filter list and adds the first row to it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The list starts collapsed and empty; seeding one row here guarantees
            // MoreFileColumnsBtn_Click always finds a last row to inspect.
            FiltersOptions.Visibility = Visibility.Visible;
            FiltersOptions.Items.Add(new ConditionItem
            {
                AndOperator = false,
                FieldName = "",
                FieldValue = "",
                OperatorIndex = 0,
                OrOperator = true
            });
        }
        #endregion

        #region Events

        /// <summary>
        /// Close Button Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCloseX_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        #endregion

        #region Methods
        /// <summary>
        /// async method collects the field display names of the lists among the child nodes
        /// </summary>
        /// <returns></returns>
        private async Task LoadFields()
        {
            // Where is deferred, so Count and the foreach each walk ChildNodes. Display names are
            // added once per list that has them; duplicates are kept.
            var listItems = _actionsViewModel.ChildNodes.Where(c => c.ItemType == ItemTypeEnum.List);
            var listCount = listItems.Count();
            foreach (var list in listItems)
            {
                var listCache = list.Item as SPListCache;
                var listUrl = await listCache.AbsoluteUrl;
                var fields = await listCache.Fields;
                foreach (var field in fields)
                {
                    _fields.Add(field.DisplayName);
                }
            }
        }

        /// <summary>
        /// OK button event, collects the conditions entered in the filter list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Built afresh on every OK from all rows, including rows whose FieldName is still
            // empty.
            ConditionItems = new ObservableCollection<ConditionItem>();
            foreach (var item in FiltersOptions.Items)
            {
                // The cast holds because only ConditionItem objects are ever added to Items.
                ConditionItems.Add((ConditionItem)item);
            }
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Cancel button event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Choose radio buttons event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // RdbUnused is checked in XAML, so Checked fires during InitializeComponent before the
            // later radio buttons exist; this check skips that early call.
            if (this.RdbCriteria != null && this.RdbFreqUsed != null && this.RdbUnused != null)
            {
                if (this.RdbCriteria.IsChecked == true)
                {
                    // Condition rows stay in the list while disabled and are still returned on OK.
                    LayoutRoot.IsEnabled = true;
                }
                else
                {
                    LayoutRoot.IsEnabled = false;
                }
                if (this.RdbCriteria.IsChecked == true)
                {
                    this.AnalyzeOption = 2;
                }
                else
                if (this.RdbFreqUsed.IsChecked == true)
                {
                    this.AnalyzeOption = 1;
                }
                else
                if (this.RdbUnused.IsChecked == true)
                {
                    this.AnalyzeOption = 0;
                }

            }
        }

        /// <summary>
        /// Add more rows to the filter grid
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MoreFileColumnsBtn_Click(object sender, RoutedEventArgs e)
        {
            // A new row is refused while the last row's FieldName is null or empty; whitespace
            // passes, and FieldValue is not checked.
            if (string.IsNullOrEmpty((FiltersOptions.Items[FiltersOptions.Items.Count - 1] as ConditionItem).FieldName))
            {
                MessageBox.Show("Enter value in the last line", "Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                FiltersOptions.Items.Add(new ConditionItem
                {
                    AndOperator = false,
                    FieldName = "",
                    FieldValue = "",
                    OperatorIndex = 0,
                    OrOperator = true
                });
            }
        }
        #endregion
    }

    /// <summary>
    /// OperatorIndex follows the combo box order: 0 Equals, 1 Not Equals, 2 Contains. Without
    /// change notification, changes made in code to a displayed row do not show in the list.
    /// </summary>
    public class ConditionItem
    {
        public int FieldIndex { get; set; }
        public int OperatorIndex { get; set; }
        public string FieldValue { get; set; }
        public string FieldName { get; set; }
        public bool AndOperator { get; set; }
        public bool OrOperator { get; set; }
        public ObservableCollection<string> Columns { get; set; }
    }
}
