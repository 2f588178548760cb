/*
 * Code-behind for a page with no logic of its own: the constructor only calls InitializeComponent,
 * and the class declares no fields, handlers or other members.
 */
using System.Windows;
using System.Windows.Controls;
using System.Web;
using System.Windows.Controls.Primitives;

using Microsoft.SharePoint.Client;
using Pelvera.Windows;
using Pelvera.Windows.Logging;
using Pelvera.SharePoint.Core;

using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.ServiceModel;

using Metadata_Manager.Properties;
using System.Runtime.Serialization.Formatters;



namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for SiteInventoryPage.xaml
    /// </summary>
    public partial class SiteInventoryPage : Page
    {
        public SiteInventoryPage()
        {
            InitializeComponent();

        }
    }
}
