using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Data;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.Windows.Logging;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for TaxTermSetPage.xaml
    /// </summary>
    public partial class TaxTermSetPage : Page
    {
        #region Class Level Declarations and constructor
        private ActionsViewModel _actionsViewModel;
        private TreeViewItem _settingsModel;
        private readonly SPOnlineClaimsContext _context;
        /// <summary>
        /// Builds the term set page. Any exception from InitializeComponent or the assignments is
        /// logged and swallowed, so the page can come back without a DataContext.
        /// </summary>
        public TaxTermSetPage(ActionsViewModel actionsViewModel, SPOnlineClaimsContext context)
        {
            try
            {
                InitializeComponent();
                _actionsViewModel = actionsViewModel;
                _context = context;
                _settingsModel = new TreeViewItem();
                this.DataContext = _settingsModel;
            }
            catch(Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata_Manager", "TaxTermSetPage", new string[] { ex.Message });
            }
        }
        #endregion

        #region Control Events
        /// <summary>
        /// This event funtion is to loaded the content on Page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the first child node is read. An empty ChildNodes throws, is logged, and
                // leaves every field blank.
                ExplorerItem item = _actionsViewModel.ChildNodes[0];
                _settingsModel.Title = item.SelectedItem;
                _settingsModel.ID = item.ID;
                _settingsModel.UserName = item.UserName;
                _settingsModel.Description = item.Description;
                _settingsModel.Contact = item.Contact;
                // Policy true selects "Open" (option 2) and false selects "Closed" (option 1).
                // Both buttons are set explicitly rather than left to the shared GroupName.
                if (item.Policy)
                {
                    Radiobuttonoption2.IsChecked = true;
                    Radiobuttonoption1.IsChecked = false;
                }
                else
                {
                    Radiobuttonoption1.IsChecked = true;
                    Radiobuttonoption2.IsChecked = false;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata_Manager", "Page_Loaded", new string[] { ex.Message });
            }
        }
        /// <summary>
        /// This event function for visibility textbox for edit the content based on the firing grid row
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Path_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The pencil's Tag holds the grid row of the field it edits. A missing or
                // non-numeric Tag throws and is only logged.
                int Rowindex = int.Parse((e.Source as Path).Tag.ToString());
                int Columnindex = 0; //Reason for keep this column index dynamical incase we move textbox in grid
                // This query is lazy, so every ToList() below re-filters MainGrid.Children.
                // Results follow XAML declaration order: in each edited cell the display TextBlock
                // must be declared before its TextBox, so [0] is the TextBlock and [1] the
                // TextBox. A cell with fewer than two elements throws and is logged.
                IEnumerable<UIElement> ui = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == Rowindex && Grid.GetColumn(uie) == Columnindex);
                ui.ToList()[0].Visibility = Visibility.Hidden;
                ui.ToList()[1].Visibility = Visibility.Visible;
                // Focus is deferred to ContextIdle so it runs after the pending layout pass, when
                // the TextBox just made visible can take keyboard focus.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate ()
                {
                    // The caret goes after the last character without selecting any text. For
                    // example, "Finance" gives SelectionStart 7.
                    ui.ToList()[1].Focus();
                    (ui.ToList()[1] as TextBox).SelectionStart = (ui.ToList()[1] as TextBox).Text.Length;
                    FocusManager.SetFocusedElement(MainGrid, ui.ToList()[1]);
                }));
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata_Manager", "Path_MouseLeftButtonDown", new string[] { ex.Message });
            }
        }
        /// <summary>
        /// Remove focus from Textbox based on the lostfocus event function
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // The TextBox's Tag must equal its Grid.Row for its display element in the same
                // cell to be found.
                int Rowindex = int.Parse((e.Source as TextBox).Tag.ToString());
                int Columnindex = 0; //Reason for keep this column index dynamical incase we move textbox in grid
                if (Rowindex == 7 || Rowindex == 9)
                {
                    Columnindex = 1; // Based on textbox column value changes for row index 7 and 9
                }
                IEnumerable<UIElement> ui = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == Rowindex && Grid.GetColumn(uie) == Columnindex);
                (e.Source as TextBox).Visibility = Visibility.Hidden;
                // TextBox.Text bindings push to the source on LostFocus by default, so the edit
                // reaches the bound model as focus leaves. The element found first in the cell,
                // the display TextBlock, is shown again.
                ui.ToList()[0].Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata_Manager", "TextBox_LostFocus", new string[] { ex.Message });
            }
        }
        #endregion
    }
}
