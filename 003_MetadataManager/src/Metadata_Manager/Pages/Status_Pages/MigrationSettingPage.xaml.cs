/*
 * Backs a page whose code only loads its XAML layout; its Loaded handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Pelvera.SharePoint.Core;
using Pelvera.Windows.Logging;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for MigrationSettingPage.xaml
    /// </summary>
    public partial class MigrationSettingPage : Page
    {
        #region Events/Constructors
        public MigrationSettingPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion
    }
}
