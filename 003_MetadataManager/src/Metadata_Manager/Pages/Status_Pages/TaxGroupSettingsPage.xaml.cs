/*
 * Shows settings for a node taken from ActionsViewModel and lets single grid rows switch between a
 * display element and an editing TextBox. The constructor makes an empty TreeViewItem the page's
 * DataContext, and Page_Loaded fills that same instance from the first child node. Clicking a Path
 * opens the TextBox for its row, and losing focus swaps the row back. Every handler catches and
 * logs its exceptions rather than letting them propagate.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Pelvera.Windows;
using Pelvera.Windows.Logging;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using System.Windows.Controls.Primitives;

using System.Data;

using System.Windows.Input;


using Metadata_Manager.Pages.Status_Pages;
using Metadata_Manager.Pages;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for TaxGroupSettingsPage.xaml
    /// </summary>
	public partial class TaxGroupSettingsPage : Page
    {
        #region "Declarations"

        private ActionsViewModel _actionsViewModel;
        private TreeViewItem _settingsModel;
        private readonly SPOnlineClaimsContext _context;

        #endregion

        #region "Constructor"

        public TaxGroupSettingsPage(ActionsViewModel actionsViewModel, SPOnlineClaimsContext context)
        {
            try
            {
                this.InitializeComponent();

                _actionsViewModel = actionsViewModel;
                _context = context;

                // Page_Loaded later fills this same instance rather than replacing it, so the
                // DataContext never needs to be set again.
                _settingsModel = new TreeViewItem();
                this.DataContext = _settingsModel;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "TaxGroupSettingsPage(1)(2)", ex.Message);
            }
        }

        #endregion

        #region "Event Handlers"

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the first child node is read. If ChildNodes is empty, the index throws, the
                // error is logged and the model stays blank.
                var item = _actionsViewModel.ChildNodes[0];
                _settingsModel.Title = item.SelectedItem;
                _settingsModel.ID = item.ID;
                _settingsModel.Description = item.Description;
                _settingsModel.UserName = item.UserName;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "Page_Loaded(3)(4)", ex.Message);
            }
        }


		#endregion

		private void Path_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			try
			{
				// The clicked Path's Tag holds the grid row to edit. A Tag that is not an integer
				// makes int.Parse throw, and the error is logged.
				var rowIndex = int.Parse((e.Source as System.Windows.Shapes.Path).Tag.ToString());
				var columnIndex = 0;

				// This collects the column-0 children of that row in MainGrid child order. The
				// code relies on the display element coming first and a TextBox second. For
				// example, Tag "3" hides row 3's first element and shows its TextBox.
				var elements = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == rowIndex && Grid.GetColumn(uie) == columnIndex);
				elements.ToList()[0].Visibility = Visibility.Collapsed;
				elements.ToList()[1].Visibility = Visibility.Visible;
				// Focus is queued at ContextIdle priority so it runs after dispatcher work at
				// higher priorities, such as layout of the now visible TextBox. The caret is then
				// placed after the last character.
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(delegate ()
				{
					elements.ToList()[1].Focus();
					(elements.ToList()[1] as TextBox).SelectionStart = (elements.ToList()[1] as TextBox).Text.Length;
					FocusManager.SetFocusedElement(MainGrid, elements.ToList()[1]);
				}));

			}
			catch (Exception ex)
			{
				LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "Path_MouseLeftButtonDown(5)", ex.Message);
			}
		}

		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			try
			{
				// The TextBox's Tag gives the grid row to restore.
				var rowIndex = int.Parse((e.Source as TextBox).Tag.ToString());
				int columnIndex = 0;

				// Rows 7 and 9 keep their display element in column 1, and every other row keeps
				// it in column 0. For example, Tag "9" shows the first column-1 element of row 9.
				if (rowIndex == 7 || rowIndex == 9)
				{
					columnIndex = 1;
				}
				var elements = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == rowIndex && Grid.GetColumn(uie) == columnIndex);
				(e.Source as TextBox).Visibility = Visibility.Collapsed;
				// Hiding the TextBox and showing the row's first element undoes the swap made by
				// Path_MouseLeftButtonDown.
				elements.ToList()[0].Visibility = Visibility.Visible;
			}
			catch (Exception ex)
			{
				LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "TextBox_LostFocus(6)", ex.Message);
			}
		}

		private void Path_MouseLeftButtonDown_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
		}

	}
}
