using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Data;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.Windows.Logging;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for TaxTermSettingPage.xaml
    /// </summary>
    public partial class TaxTermSettingPage : Page
    {
        #region Class Level Declarations and constructor
        private ActionsViewModel _actionsViewModel;
        private TreeViewItem _settingsModel;
        private readonly SPOnlineClaimsContext _context;
        public TaxTermSettingPage(ActionsViewModel actionsViewModel, SPOnlineClaimsContext context)
        {
            // Exceptions here are not caught and reach the code creating the page.
            InitializeComponent();
            _actionsViewModel = actionsViewModel;
            _context = context;
            _settingsModel = new TreeViewItem();
            this.DataContext = _settingsModel;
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
                // leaves the fields blank.
                ExplorerItem item = _actionsViewModel.ChildNodes[0];
                _settingsModel.Title = item.SelectedItem;
                _settingsModel.ID = item.ID;
                _settingsModel.ParentName = item.ParentName;
                _settingsModel.UserName = item.UserName;
                _settingsModel.TermSetName = item.TermSetName;
                _settingsModel.Description = item.Description;
                _settingsModel.Labels = item.Labels;
                // The node's language is appended to the language combo box, which the XAML
                // declares with no items. A page loaded again does not append it twice.
                if (!this.cblang.Items.Contains(item.Language))
                    this.cblang.Items.Add(item.Language);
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
                // The pencil's Tag holds the grid row it edits (3, 5 or 7). A missing or
                // non-numeric Tag throws and is only logged.
                int Rowindex = int.Parse((e.Source as Path).Tag.ToString());
                int Columnindex = 0; //Reason for keep this column index dynamical incase we move textbox in grid
                // This query is lazy and re-runs on each ToList(). In XAML order the display
                // TextBlock comes before its TextBox in each cell, giving [0] the TextBlock and
                // [1] the TextBox.
                IEnumerable<UIElement> ui = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == Rowindex && Grid.GetColumn(uie) == Columnindex);
                ui.ToList()[0].Visibility = Visibility.Hidden;
                ui.ToList()[1].Visibility = Visibility.Visible;
                // Focus waits for ContextIdle so layout has made the TextBox visible first. The
                // caret is then placed after the last character.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate ()
                {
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
                int Rowindex = int.Parse((e.Source as TextBox).Tag.ToString());
                int Columnindex = 0; //Reason for keep this column index dynamical incase we move textbox in grid
                IEnumerable<UIElement> ui = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == Rowindex && Grid.GetColumn(uie) == Columnindex);
                (e.Source as TextBox).Visibility = Visibility.Hidden;
                // The binding pushes the edited text to the model on LostFocus by default. The
                // display TextBlock, first in the cell, is shown again.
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
