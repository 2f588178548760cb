/*
 * Displays a node's title, ID and user name and lets the user pick languages by moving entries
 * between SourceList and TargetList. Page_Loaded puts the default language into cblang and
 * TargetList and the other language codes into SourceList, all taken from the first
 * ActionsViewModel child node. LanguageSelection_SelectionChanged rebuilds the lists either from
 * the TermStore child node or from installed culture names. Path clicks move the selected entry
 * from one list to the other or open MetadataMapping.csv. Errors are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.SharePoint.Client;
using Pelvera.Windows;
using Pelvera.Windows.Logging;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using System.Windows.Controls.Primitives;

using System.Diagnostics;
using System.Data;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for TaxStoreSettingsPage.xaml
    /// </summary>
    public partial class TaxStoreSettingsPage : Page
    {
        #region "Declarations"
        /// <summary>
        /// Counts index-0 selections made while the store node has a non-null language. At count 0
        /// the lists are left as Page_Loaded filled them; from count 1 onward they are rebuilt.
        /// </summary>
        int defaultSelectionCount;
        private ActionsViewModel _actionsViewModel;
        private TreeViewItem _settingsModel;
        private readonly SPOnlineClaimsContext _context;

        #endregion

        #region "Constructor"

        public TaxStoreSettingsPage(ActionsViewModel actionsViewModel, SPOnlineClaimsContext context)
        {
            try
            {

                _actionsViewModel = actionsViewModel;
                _context = context;

                _settingsModel = new TreeViewItem();
                // The DataContext is assigned before InitializeComponent, so it is already set on
                // the page when the XAML content is created.
                this.DataContext = _settingsModel;

                this.InitializeComponent();

            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "TaxStoreSettingsPage(1)(2)", ex.Message);
            }
        }

        #endregion

        #region "Event Handlers"

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the first child node is read. An empty ChildNodes makes this throw, the
                // error is logged, and the lists stay empty.
                var item = _actionsViewModel.ChildNodes[0];
                _settingsModel.Title = item.SelectedItem;
                _settingsModel.ID = item.ID;
                _settingsModel.UserName = item.UserName;

                // A page loaded again, for example after navigating back, adds neither twice.
                if (!cblang.Items.Contains(item.Language))
                    cblang.Items.Add(item.Language);
                if (!TargetList.Items.Contains(item.Language))
                    TargetList.Items.Add(item.Language);
                // SelectedLanguages holds integer codes while Language is a string, so each code
                // is converted before comparing. For example, Language "1033" with codes 1033 and
                // 1036 adds only 1036 to SourceList.
                foreach (int languageCode in item.SelectedLanguages)
                {
                    if (!SourceList.Items.Contains(languageCode) && item.Language != Convert.ToString(languageCode))
                    {
                        SourceList.Items.Add(languageCode);
                    }

                }

              
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "Page_Loaded(3)(4)", ex.Message);
            }
        }
        /// <summary>
        /// Index 0 rebuilds SourceList from the store node, the ChildNodes entry with ItemType TermStore,
        /// skipping the default language as on load.
        /// If there is none, the null item throws and the error is logged. Any other index clears
        /// both lists and fills SourceList with culture display names, so SourceList then holds
        /// strings rather than int codes.
        /// </summary>
        private void LanguageSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var item = _actionsViewModel.ChildNodes.Where(c => c.ItemType == Enums.ExplorerItemType.TermStore).FirstOrDefault();
                if (LanguageSelection.SelectedIndex == 0)
                {

                    // On the first qualifying index-0 selection the count is 0, so nothing changes
                    // and the count becomes 1. On later ones SourceList is cleared and refilled,
                    // and the default language is appended to TargetList without clearing
                    // TargetList first.
                    if (defaultSelectionCount > 0)
                    {
                        SourceList.Items.Clear();
                        foreach (int languageCode in item.SelectedLanguages)
                        {
                            if (!SourceList.Items.Contains(languageCode) && item.Language != Convert.ToString(languageCode))
                            {
                                SourceList.Items.Add(languageCode);
                            }
                        }
                        TargetList.Items.Add(item.Language);
                    }
                    // A null default language never raises the count, so the rebuild above stays
                    // skipped.
                    if (item.Language != null)
                        defaultSelectionCount++;

                }
                else
                {
                    TargetList.Items.Clear();
                    SourceList.Items.Clear();
                    // Specific cultures and installed Win32 cultures are listed together. Entries
                    // are display-name strings, unlike the integer codes used on the index-0
                    // branch.
                    foreach (System.Globalization.CultureInfo info in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures | System.Globalization.CultureTypes.InstalledWin32Cultures))
                    {
                        SourceList.Items.Add(info.DisplayName);
                    }

                }
                
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "LanguageSelection_SelectionChanged(5)(6)", ex.Message);
            }
        }
        private void Path_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                ReadFile();
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "Path_PreviewMouseDown(7)(8)", ex.Message);
            }
        }
        /// <summary>
        /// Opens MetadataMapping.csv from the folder of the running assembly by starting a process
        /// on that path. Any failure is logged inside this method, so the catch in
        /// Path_PreviewMouseDown never receives it.
        /// </summary>
        private void ReadFile()
        {
            try
            {
                // Define the filename
                string filename = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\MetadataMapping.csv";

                // Set the starting info for the process
                ProcessStartInfo startInfo = new ProcessStartInfo(filename);

                // Start the process
                Process.Start(startInfo);

            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "Path_PreviewMouseDown(7)(8)", ex.Message);
            }
        }

        private void Path_PreviewMouseDown_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // With nothing selected there is nothing to move.
                if (SourceList.SelectedItem == null)
                    return;
                // Add must run before Remove, because removing the item clears
                // SourceList.SelectedItem and there would then be nothing left to add.
                TargetList.Items.Add(SourceList.SelectedItem);
                SourceList.Items.Remove(SourceList.SelectedItem);
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "Page_PreviewMouseDown(7)(8)", ex.Message);
            }
        }

        private void Path_PreviewMouseDown_2(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Mirrors Path_PreviewMouseDown_1 in the other direction: the selected TargetList
                // entry goes back to SourceList, again adding before removing.
                if (TargetList.SelectedItem == null)
                    return;
                SourceList.Items.Add(TargetList.SelectedItem);
                TargetList.Items.Remove(TargetList.SelectedItem);
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "Page_PreviewMouseDown(7)(8)", ex.Message);
            }
        }

		#endregion
	}
}
