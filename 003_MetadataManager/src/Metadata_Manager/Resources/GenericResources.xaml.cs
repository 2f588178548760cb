/*
 * Code-behind for a shared resource dictionary that handles mouse and keyboard events raised
 * inside templated explorer list rows and their header. Row handlers toggle
 * ExplorerItem.IsSelected, show or hide each row's checkbox on hover, and load an item's children
 * through the enclosing ExplorerPage on double-click. Header handlers toggle the pane's
 * ExplorerViewModel.IsSelected and copy it to the children in view. Two instance fields carry
 * state between events: the pre-click selection used by the double-click path, and a one-shot flag
 * set by the filter-close handler that makes the next header click do nothing. Each handler with a
 * body wraps its work in try/catch and logs failures instead of rethrowing; the static helpers
 * walk the visual tree up or down to find the needed controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Metadata_Manager.Pages;
using Pelvera.Windows.Logging;
using Pelvera.Windows.Profile_Manager;

namespace Metadata_Manager.Resources
{
    /// <summary>
    /// Interaction logic for GenericResources.xaml
    /// </summary>
    public partial class GenericResources : ResourceDictionary
    {
        /// <summary>
        /// Holds an item's IsSelected value from before the last single-click toggle. It is shared
        /// by all rows, and the double-click branch restores it onto the clicked item.
        /// </summary>
        private bool _isItemSelected = false;
        /// <summary>
        /// One-shot flag: FilterClose sets it, and the next HeaderListViewItem_MouseLeftButtonDown
        /// clears it and returns without toggling. It stays set until a header mouse-down arrives.
        /// </summary>
        private bool _isTriggered = false;
        /// <summary>
        /// Clears the active filter: it marks the page's filter as cleared, refreshes the page's
        /// collection view and collapses the pane's filter indicator.
        /// </summary>
        private void FilterClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                _isTriggered = true;              
                var viewModel = (GetParent(e.OriginalSource, typeof(ListView)) as ListView).DataContext as ExplorerViewModel;
                var explorer = (ExplorerPage)GetParent(e.OriginalSource, typeof(ExplorerPage));
                explorer.IsFilterCleared = true;
                explorer.RefreshCollectionViewSource();
                viewModel.FilterApplied = Visibility.Collapsed;
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_FilterClose_Event, exception.Message);
            }
           
        }

        /// <summary>
        /// Opens a profile picker: the ComboBox comes from the Tag of the TextBox that encloses the
        /// click source.
        /// </summary>
        private void Arrow_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var combo = ((TextBox)GetParent(e.OriginalSource, typeof(TextBox))).Tag as ComboBox;
                Grid comboGrid = (Grid)GetParent(e.OriginalSource, typeof(Grid));
                // The list is rebuilt on every click. Without Clear, each click would append the
                // profile names again.
                combo.Items.Clear();
                foreach (string profileName in ProfileManagerBase.GetProfiles(false))
                {
                    combo.Items.Add(profileName);
                }
                combo.IsDropDownOpen = true;
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_ProfileManager_Event, exception.Message);
            }
        }

        /// <summary>
        /// Shows the row's checkbox while the pointer is over it. A sender that is not a Grid, or a
        /// DataContext that is not an ExplorerItem, throws here and is logged.
        /// </summary>
        private void ListViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                ((sender as Grid).DataContext as ExplorerItem).CheckBoxVisibility = Visibility.Visible;
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_ListView_CheckBoxChecked, exception.Message);
            }
        }

        private void ListViewItem_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                var grid = sender as Grid;
                
                if (grid.DataContext is ExplorerItem)
                {
                    ExplorerItem viewModel = grid.DataContext as ExplorerItem;
                    // Selected rows keep their checkbox visible after the pointer leaves, and only
                    // unselected rows collapse it.
                    if (viewModel != null && !viewModel.IsSelected)
                        (grid.DataContext as ExplorerItem).CheckBoxVisibility = Visibility.Collapsed;
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_ListView_CheckBoxChecked, exception.Message);
            }
        }

        private void ListViewItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// One handler serves single clicks, double clicks and checkbox clicks on a row, and it
        /// uses ClickCount to tell them apart.
        /// </summary>
        private async void ListViewItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ExplorerItem viewModel;
                // WPF raises this event for the first click with ClickCount 1, which toggles
                // selection below, and again with ClickCount 2. Example: an unselected item is set
                // to true by the first click while _isItemSelected stores false; the second click
                // writes false back, so a double-click leaves selection unchanged before the
                // children load.
                if (e.ClickCount == 2)
                { 
                     viewModel = (sender as Grid).DataContext as ExplorerItem;
                    ExplorerPage explorer = (ExplorerPage)GetParent(e.OriginalSource, typeof(ExplorerPage));
                    ExplorerViewModel pane = (GetParent(e.OriginalSource, typeof(ListView)) as ListView).DataContext as ExplorerViewModel;
                    viewModel.IsSelected = _isItemSelected;
                    // The handler is async void, so only this try block catches a failure from
                    // LoadChildren. Exceptions are logged and never reach the caller.
                    await explorer.LoadChildren(viewModel, pane);
                    return;
                }

                // When the sender is the checkbox, the row's ExplorerItem is read from the nearest
                // enclosing Grid of the click source rather than from the sender.
                if (sender is CheckBox)
                {
                    var item = (GetParent(e.OriginalSource, typeof(Grid)) as Grid).DataContext as ExplorerItem;
                    ExplorerPage explorer = (ExplorerPage)GetParent(e.OriginalSource, typeof(ExplorerPage));
                    _isItemSelected = item.IsSelected;
                    item.IsSelected = !item.IsSelected;
                }
                else
                {
                    var item = (sender as Grid).DataContext as ExplorerItem;
                    ExplorerPage explorer = (ExplorerPage)GetParent(e.OriginalSource, typeof(ExplorerPage));
                    _isItemSelected = item.IsSelected;
                    item.IsSelected = !item.IsSelected;
                }


            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_ShowFolderDocuments_MouseDoubleClick, exception.Message);
            }
        }

        /// <summary>
        /// The Space key toggles the focused row's selection. Unlike a click, it does not update
        /// _isItemSelected.
        /// </summary>
        private void ListViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Space)
                {
                    var item = (sender as Grid).DataContext as ExplorerItem;
                    ExplorerPage explorer = (ExplorerPage)GetParent(e.OriginalSource, typeof(ExplorerPage));
                    item.IsSelected = !item.IsSelected;
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_ShowFolderDocuments_MouseDoubleClick, exception.Message);
            }
        }

        /// <summary>
        /// Toggles the pane-level selection from the header row or its checkbox, unless the
        /// filter-close handler has just set _isTriggered.
        /// </summary>
        private void HeaderListViewItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_isTriggered)
                {
                    _isTriggered = false;
                    return;
                }

                if (sender is CheckBox)
                {
                    var viewModel = (GetParent(e.OriginalSource, typeof(Grid)) as Grid).DataContext as ExplorerViewModel;
                    ExplorerPage explorer = (ExplorerPage)GetParent(e.OriginalSource, typeof(ExplorerPage));
                    viewModel.IsSelected = !viewModel.IsSelected;
                }
                else
                {
                    var viewModel = (sender as Grid).DataContext as ExplorerViewModel;
                    ExplorerPage explorer = (ExplorerPage)GetParent(e.OriginalSource, typeof(ExplorerPage));
                    viewModel.IsSelected = !viewModel.IsSelected;
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_ShowFolderDocuments_MouseDoubleClick, exception.Message);
            }
        }

        private void HeaderListViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Space)
                {
                    var viewModel = (sender as Grid).DataContext as ExplorerViewModel;
                    ExplorerPage explorer = (ExplorerPage)GetParent(e.OriginalSource, typeof(ExplorerPage));
                    viewModel.IsSelected = !viewModel.IsSelected;
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_ShowFolderDocuments_MouseDoubleClick, exception.Message);
            }
        }

        /// <summary>
        /// Copies the pane's IsSelected onto each child whose InCurrentView is true. Children
        /// hidden from the current view keep their own selection.
        /// </summary>
        private void HeaderCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = (GetParent(e.OriginalSource, typeof(ListView)) as ListView).DataContext as ExplorerViewModel;

                foreach (var item in viewModel.ChildNodes)
                {
                    if (item.InCurrentView)
                    {
                        // The value assigned is the pane's current IsSelected rather than a
                        // literal true, so this handler and the unchecked one run the same loop.
                        item.IsSelected = viewModel.IsSelected;
                    }
                }

            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_ListView_CheckBoxChecked, exception.Message);
            }
        }

        private void HeaderCheckBoxUnChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = (GetParent(e.OriginalSource, typeof(ListView)) as ListView).DataContext as ExplorerViewModel;

                foreach (var item in viewModel.ChildNodes)
                {
                    if (item.InCurrentView)
                    {
                        item.IsSelected = viewModel.IsSelected;
                    }
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                    ErrorCode.GC_ListView_CheckBoxUnChecked, exception.Message);
            }
        }

        /// <summary>
        /// Walks up the visual tree from child, which is itself tested first, and returns the first
        /// element whose runtime type equals parentType exactly; derived types do not match. It
        /// returns null when child is not a DependencyObject or when no match exists. Callers cast
        /// and dereference the result, so a null here surfaces as an exception in their own catch.
        /// </summary>
        public static object GetParent(object child, Type parentType)
        {
            DependencyObject dependency = child as DependencyObject;
            try
            {

                while (dependency != null)
                {
                    if (dependency.GetType() == parentType)
                    {
                        return dependency;
                    }
                    // VisualTreeHelper.GetParent throws for a DependencyObject that is not a
                    // Visual or Visual3D. That exception is logged and the method returns null.
                    dependency = VisualTreeHelper.GetParent(dependency);
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ErrorCode.GenericComponent,
                ErrorCode.GC_ListView_CheckBoxGetParent, exception.Message);
            }
            return null;
        }

        /// <summary>
        /// Like GetParent, but matches by the `as` cast, so it accepts T or any type derived from
        /// T, starting with obj itself; it returns null at the tree root. It does no logging.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject obj)
        where T : DependencyObject
        {
            while (obj != null)
            {
                T objTemp = obj as T;
                if (objTemp != null)
                    return objTemp;

                obj = VisualTreeHelper.GetParent(obj);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search of the visual descendants, excluding depObj itself, for the first
        /// element assignable to T.
        /// </summary>
        public static T GetChildOfType<T>(DependencyObject depObj)
            where T : DependencyObject
        {
            if (depObj == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                // Each child is tested before its own subtree, and that subtree is searched fully
                // before the next sibling. In a tree A with children B (child D) and C, the order
                // is B, D, C.
                var result = (child as T) ?? GetChildOfType<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        public GenericResources()
        {
        }
    }
}
