using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Metadata_Manager.Pages;
using Metadata_Manager.Windows;
using Pelvera.Windows.Logging;

namespace Metadata_Manager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the connect and help entries, the running-jobs
    /// counter and the frame the explorer of the connected site is shown in.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // The shared templates (tree nodes, list rows and header) go into the application's
            // resources, which every page reaches, also the pages inside a frame.
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri("/Metadata_Manager;component/Resources/GenericResources.xaml", UriKind.Relative) });
            InitializeComponent();
            StackBorder.DataContext = new ButtonMainViewModel();
        }

        /// <summary>
        /// Shows the loading indicator beside the running-jobs counter until StopAnimation.
        /// </summary>
        public void StartAnimation()
        {
            JobsProgressBar.SetThemeColor();
            JobsProgress.Visibility = Visibility.Visible;
        }

        public void StopAnimation()
        {
            JobsProgress.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Signs in through the connect window; on success records the list as a recent
        /// connection and shows the explorer of its web.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ListConnectWindow connectWindow = new ListConnectWindow() { Owner = this };
                if (connectWindow.ShowDialog() == true)
                {
                    string listUrl = await connectWindow.TargetList.AbsoluteUrl;
                    Utilities.Common recents = new Utilities.Common();
                    recents.GetRecents();
                    recents.AddRecentItem(listUrl, connectWindow.TargetList.Title, DateTime.Now.ToString(), connectWindow.UserName, connectWindow.Authentication.ToString(), "List");
                    recents.SaveRecents();

                    SiteTitleText.Text = connectWindow.Context.Web.Title;
                    MainFrame.Navigate(new ExplorerPage(connectWindow.Context, connectWindow.TargetList, connectWindow.UserName, connectWindow.Authentication));
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "ConnectButton_Click", ex.Message);
            }
        }

        /// <summary>
        /// Opens the help page in a window of its own, so the explorer stays in MainFrame for the
        /// hub's status calls.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window helpWindow = new Window() { Title = "Help", Owner = this, Width = 720, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                helpWindow.Content = new Frame() { NavigationUIVisibility = NavigationUIVisibility.Hidden, Content = new HelpPage() };
                helpWindow.Show();
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "HelpButton_Click", ex.Message);
            }
        }
    }
}
