/*
 * Shows a content-type settings form bound to a new TreeViewItem model, and lets rows switch
 * between a display element and an editing TextBox. On load it fills the content-type combo box
 * once from TaxManager.GetContentTypeList. It then either blanks the model, when cTypeMethod
 * equals the create-content-type resource string, or copies values from the first child node of
 * the actions view model, so cTypeMethod has to be set before the page loads. Clicking a Path
 * shows the TextBox in that Path's grid row, and leaving the TextBox hides it again. Each handler
 * logs its exceptions instead of rethrowing them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Linq;
using Pelvera.Windows.Logging;
using Metadata_Manager.Core;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using System.Collections.Generic;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for CTypesSettingsPage.xaml
    /// </summary>
    public partial class CTypesSettingsPage : Page
    {


        private ActionsViewModel _actionsViewModel;
        /// <summary>
        /// Serves as the page's DataContext, so Page_Loaded writes Title, Description, Group and
        /// the parent values onto it for the bindings to read.
        /// </summary>
        private TreeViewItem _settingsModel;
        private readonly SPOnlineClaimsContext _context;

        /// <summary>
        /// Backing field for cTypeMethod. It starts empty, so unless a caller sets it, Page_Loaded
        /// takes the edit branch.
        /// </summary>
        private string cTypeMethName = string.Empty;
        private SPOnlineClaimsContext context;

        #region -- Constructors --

        /// <summary>
        /// Only builds the visual tree; the fields that Page_Loaded reads are set by the
        /// two-argument constructor.
        /// </summary>
        public CTypesSettingsPage()
        {
            InitializeComponent();



        }

        /// <summary>
        /// Gets and holds the method under which the controls in the contenttype settings page is used to do an operation like newcontenttype, update etc...
        /// </summary>
        public string cTypeMethod
        {
            get { return cTypeMethName; }
            set { cTypeMethName = value; }
        }

        
        /// <summary>
        /// Constructor to initialize the content type settings page with settings listed in _actionsView 
        /// </summary>
        /// <param name="actionsViewModel"></param>
        /// <param name="context"></param>
        public CTypesSettingsPage(ActionsViewModel actionsViewModel, SPOnlineClaimsContext context)
        {
            // A failure here is logged and leaves the page partly set up rather than throwing to
            // the caller.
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
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ContentTypeSettings", "ContentTypeSettings", ex.Message);
            }

        }
        #endregion 


        /// <summary>
        /// Event triggered at page load 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loaded can fire again when the page is shown again, and the combo box keeps its
                // items, so this check stops each content type from being added twice.
                if (this.ContentTypeSelection.Items.Count == 0)
                {
                    // Each entry's Key becomes one combo box item.
                    foreach (var grp in TaxManager.GetContentTypeList(_context))
                    {
                        this.ContentTypeSelection.Items.Add(grp.Key);
                    }
                }
                // Create mode hides the title and the group/content-type selectors and empties
                // every model value, so the form starts blank.
                if (cTypeMethName == Metadata_Manager.Resources.GenericResources.EditModeCreateContentType)
                {
                    this.GroupTitle.Visibility = Visibility.Collapsed;
                    this.GroupContentTypesSelection.Visibility = Visibility.Collapsed;
                    _settingsModel.Title = "";
                    _settingsModel.Description = "";
                    _settingsModel.Group = "";
                    _settingsModel.ParentName = "";
                    _settingsModel.ParentGroup = "";
                }
                else
                {
                    // Edit mode reads only the first child node; an empty ChildNodes throws here
                    // and the exception is logged.
                    var sel = _actionsViewModel.ChildNodes[0];
                    _settingsModel.Title = sel.SelectedItem;
                    _settingsModel.Description = sel.Description;
                    _settingsModel.Group = sel.Group;
                    // ParentName is copied only when GroupSelection is disabled, and ParentGroup
                    // only when GroupSelection is enabled and ContentTypeSelection is disabled;
                    // when both are enabled neither is copied.
                    if (!this.GroupSelection.IsEnabled)
                    {
                        _settingsModel.ParentName = sel.ParentName;
                    }
                    else if (!this.ContentTypeSelection.IsEnabled)
                    {
                        _settingsModel.ParentGroup = sel.ParentGroup;
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ContentTypeSettings", "Page Loaded", ex.Message);
            }
        }
     


        private void Path_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The Path's Tag holds its grid row as text; a missing or non-numeric Tag throws
                // and is logged.
                int rowIndex = int.Parse((e.Source as Path).Tag.ToString());
                int columnIndex = 0;
                // The query is deferred and runs again on every ToList call. The code expects the
                // first matching child of MainGrid, in Children order, to be the display element
                // and the second to be a TextBox.
                IEnumerable<UIElement> UIElements = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == rowIndex && Grid.GetColumn(uie) == columnIndex);
                UIElements.ToList()[0].Visibility = Visibility.Collapsed;
                UIElements.ToList()[1].Visibility = Visibility.Visible;
                // Focus waits until ContextIdle so that the newly visible TextBox has been laid
                // out and can take focus; the caret is then placed after its last character.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                        new Action(delegate()
                        {
                            UIElements.ToList()[1].Focus();
                            (UIElements.ToList()[1] as TextBox).SelectionStart = (UIElements.ToList()[1] as TextBox).Text.Length;
                            FocusManager.SetFocusedElement(MainGrid, UIElements.ToList()[1]);
                        }));



            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ContentTypeSettings", "MouseEdit", ex.Message);
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                int rowIndex = int.Parse((e.Source as TextBox).Tag.ToString());
                int columnIndex = 0;
                // For rows 7 and 9 the element to restore is in column 1 rather than column 0.
                if (rowIndex == 7 || rowIndex == 9)
                { columnIndex = 1; }
                IEnumerable<UIElement> UIElements = MainGrid.Children.Cast<UIElement>().Where(uie => Grid.GetRow(uie) == rowIndex && Grid.GetColumn(uie) == columnIndex);
                (e.Source as TextBox).Visibility = Visibility.Collapsed;
                // For rows other than 7 and 9, this is the same element that
                // Path_MouseLeftButtonDown hid.
                UIElements.ToList()[0].Visibility = Visibility.Visible;

            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ContentTypeSettings", "TexboxLostFocus", ex.Message);
            }
        }

        private void GroupSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { 
            // Any selection change collapses the combo box that raised it. If its Tag is null, the
            // first statement throws, the exception is logged and the box stays visible.
            try
            {
                (e.Source as ComboBox).Tag.ToString();
                (e.Source as ComboBox).Visibility = Visibility.Collapsed;
            }
            catch(Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ContentTypeSettings", "GroupSelectionChanged", ex.Message);
            } 
        }

        private void ContentTypeSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void GroupContentTypesSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Behaves like GroupSelection_SelectionChanged but logs under a different label.
            try
            {
                (e.Source as ComboBox).Tag.ToString();
                (e.Source as ComboBox).Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ContentTypeSettings", "ContentTypeSelectionChanged", ex.Message);
            }
        }

       
    }
}
