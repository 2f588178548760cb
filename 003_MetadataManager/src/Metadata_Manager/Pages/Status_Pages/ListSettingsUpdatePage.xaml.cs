/*
 * Shows the settings of the selected SharePoint lists and lets the user edit single fields in
 * place. On load it reads the selected child nodes: with exactly one list it copies that list's
 * settings into a SettingsViewModel, and with several lists it fills every field with a
 * mixed-value placeholder. Clicking a path shape swaps a grid cell's display element for its
 * TextBox, and when the TextBox loses focus the swap is reversed. Both swap handlers find the cell
 * from the row number held in the element's Tag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pelvera.SharePoint.Core;
using Pelvera.Windows.Logging;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for ListSettingsUpdatePage.xaml
    /// </summary>
    public partial class ListSettingsUpdatePage : Page
    {
        #region Application Controls

        /// <summary>
        /// ActionViewModel from ActionsPage
        /// <remarks>SPWeb or SPList</remarks>
        /// </summary>
        ActionsViewModel _actionsViewModel;

        /// <summary>
        /// Settings View Model of List Setting window.
        /// </summary>
        SettingsViewModel _settingsModel;
        #endregion

        #region Events/Constructors
        public ListSettingsUpdatePage(ActionsViewModel actionsViewModel)
        {
            try
            {
                InitializeComponent();
                _actionsViewModel = actionsViewModel;
                _settingsModel = new SettingsViewModel();
                this.DataContext = _settingsModel;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ListSettingsPage", "ListSettingsPage", new string[] { ex.Message });
            }
        }

        /// <summary>
        /// The handler is async void so it can await the list's BaseTemplate, and the try block
        /// still catches any exception raised after the await.
        /// </summary>
        async private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var spWeb = _actionsViewModel.ChildNodes.Where(c => c.ItemType == ItemType.SPWeb);
                var lists = _actionsViewModel.ChildNodes.Where(c => c.ItemType == ItemType.SPList);
                // With no lists selected, neither branch runs and the view model keeps its
                // defaults.
                if (lists != null && lists.Count() == 1)
                {
                    SPListCache list = lists.FirstOrDefault().Item as SPListCache;
                    var baseTemplate = await list.BaseTemplate;
                    _settingsModel.Title = list.Title;
                    // An empty or null description is shown as "No Description".
                    _settingsModel.Description = (string.IsNullOrEmpty(list.Description)? "No Description": list.Description);
                    _settingsModel.TemplateName = baseTemplate.ToString();
                    // Each boolean setter below also resets its paired "...Text" property, so the
                    // hint text follows the loaded value.
                    _settingsModel.RequireCheckout = list.ForceCheckOut;
                    _settingsModel.AppearInSearch = list.AppearInSearch;
                    _settingsModel.ContentApproval = list.EnableModeration;
                    _settingsModel.ContentTypes = list.ContentTypesEnabled;
                    _settingsModel.MajorLimit = string.Format("{0}", list.MajorLimit);
                    _settingsModel.MinorLimit = string.Format("{0}", list.MinorLimit);
                    _settingsModel.Versioning = list.EnableVersioning;
                    _settingsModel.MinorVersioning = list.EnableMinorVersions;
                    _settingsModel.NewFolders = list.EnableFolderCreation;
                    // Quick Edit is not read from the list and always starts off.
                    _settingsModel.QuickEdit = false;
                    // The mixed-value note is hidden when a single list is shown.
                    NotationText.Visibility= Visibility.Collapsed;
                    
                }
                else if (lists != null && lists.Count() > 1)
                {
                    _settingsModel.Title = "-- Mixed Value --";
                    _settingsModel.Description = "-- Mixed Value --";
                    _settingsModel.TemplateName = "-- Mixed Value --";
                    // Each boolean is set before its text, because the boolean setter overwrites
                    // the text with "Move Right to Edit"; in the reverse order the placeholder
                    // would be lost.
                    _settingsModel.RequireCheckout = false;
                    _settingsModel.RequireCheckoutText = "-- Mixed Value --";
                    _settingsModel.AppearInSearch = false;
                    _settingsModel.AppearInSearchText = "-- Mixed Value --";
                    _settingsModel.ContentApproval = false;
                    _settingsModel.ContentApprovalText = "-- Mixed Value --";
                    _settingsModel.ContentTypes = false;
                    _settingsModel.ContentTypesText = "-- Mixed Value --";
                    // The limits are strings, so they can hold the placeholder text instead of a
                    // number.
                    _settingsModel.MajorLimit = "-- Mixed Value --";
                    _settingsModel.MinorLimit = "-- Mixed Value --";
                    _settingsModel.Versioning = false;
                    _settingsModel.VersioningText = "-- Mixed Value --";
                    _settingsModel.MinorVersioning = false;
                    _settingsModel.MinorVersioningText = "-- Mixed Value --";
                    _settingsModel.NewFolders = false;
                    _settingsModel.NewFoldersText = "-- Mixed Value --";
                    _settingsModel.QuickEdit = false;
                    _settingsModel.QuickEditText = "-- Mixed Value --";
                    NotationText.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ListSettingsPage", "Page_Loaded", new string[] { ex.Message });
            }
        }

        
        private void Path_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                
                // The Tag must hold an integer row number; a missing or non-numeric Tag throws,
                // and the exception is logged.
                var currentRow = int.Parse((e.Source as System.Windows.Shapes.Path).Tag.ToString());
                var currentColumn = 0;

                // Rows 7 and 9 keep their editable cell in column 1, and every other row uses
                // column 0. For example, Tag "9" selects row 9, column 1.
                if (currentRow == 7 || currentRow == 9)
                {
                    currentColumn = 1;
                }

                var cellElements = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == currentRow && Grid.GetColumn(uie) == currentColumn);
                // The cell is expected to hold two elements, in this order: the display element
                // first, then the TextBox. Hiding the first and showing the second switches the
                // cell into edit mode.
                cellElements.ToList()[0].Visibility = Visibility.Hidden;
                cellElements.ToList()[1].Visibility = Visibility.Visible;

                // Focus is set at ContextIdle priority so that it runs after the TextBox that has
                // just become visible is laid out; it then puts the caret after the last
                // character.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(delegate ()
                {
                    cellElements.ToList()[1].Focus();
                    (cellElements.ToList()[1] as TextBox).SelectionStart = (cellElements.ToList()[1] as TextBox).Text.Length;
                    System.Windows.Input.FocusManager.SetFocusedElement(MainGrid, cellElements.ToList()[1]);

                }));
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ListSettingsPage", "Path_MouseLeftButtonDown", new string[] { ex.Message });
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same Tag-to-row rule as the click handler, so each TextBox's Tag must
                // match the row of its cell.
                var currentRow = int.Parse((e.Source as TextBox).Tag.ToString());

                var currentColumn = 0;

                if (currentRow == 7 || currentRow == 9)
                {
                    currentColumn = 1;
                }
                var cellElements = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == currentRow && Grid.GetColumn(uie) == currentColumn);
                (e.Source as TextBox).Visibility= Visibility.Hidden;
                // Element 0 is the display element, and showing it again leaves edit mode.
                cellElements.ToList()[0].Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ListSettingsPage", "TextBox_LostFocus", new string[] { ex.Message });
            }
        }
        #endregion
    }
}
