/*
 * Shows where the product keeps its user data and program files, describes the current license,
 * and lets the user activate a license or open help, support and download links. Construction
 * loads the license display: the license manager checks the license, then LoadEvalDetails reads
 * the static Product values and picks one layout per license type. Activation passes the typed
 * password to the current manager field and then reloads the whole display, which also replaces
 * that field with a fresh manager. Two toggle buttons switch between the activation grid and the
 * support panel, and each unchecks the other.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelvera.Windows.Logging;
using Common;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// Interaction logic for HelpPage.xaml
    /// </summary>
    public partial class HelpPage : Page
    {
        /// <summary>
        /// Supplies TotalSites, which is subtracted from the licensed site count to show how many
        /// sites remain.
        /// </summary>
        ProductStatisticsManager _statsManager = new ProductStatisticsManager();
        /// <summary>
        /// Replaced by a new instance on every LoadLicenseInformation call, so activation uses
        /// whichever manager the last load created.
        /// </summary>
        ProductLicenseManager _licManager = new ProductLicenseManager();

        public HelpPage()
        {
            InitializeComponent();
            // Marks the activation toggle as selected before any license data is read.
            tbProductActivation.IsChecked = true;
            LoadLicenseInformation();
        }

        /// <summary>
        /// Display product data and license data
        /// </summary>
        private void LoadLicenseInformation()
        {
            try
            {
                //ProductDetails
                tbAppData.Text = Product.CommonUserDataFolderPath;
                // The paths are set before the license check, so they still show if the check
                // throws and the empty catch below swallows the error.
                tbProgramFolder.Text = Product.ProgramFilesPath;

                //License Details
                _licManager = new ProductLicenseManager();
                // LoadEvalDetails reads Product's license properties only after this check has
                // run.
                _licManager.CheckLicense();

                // LoadEvalDetails catches its own errors and shows them on the page, so the empty
                // catch here only absorbs failures from the paths or the license check.
                LoadEvalDetails();
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Load Evaluation License Details
        /// </summary>
        private void LoadEvalDetails()
        {
            try
            {
                tbVersionText.Text = Product.Version;

                // Remaining Days
                int evalNthDay = 0;
                // The value goes through ToString and TryParse, so evalNthDay stays 0 if parsing
                // fails.
                int.TryParse(Product.EvalNthDay.ToString(), out evalNthDay);

                double evalTotalPeriod = 0;
                // Parsed the same way and left at 0 on failure, so the remaining-days figure falls
                // back to minus the elapsed day.
                double.TryParse(Product.EvalTotalPeriod.ToString(), out evalTotalPeriod);

                // The branches are checked in order: a missing or blank license type comes first,
                // then an expired evaluation, then the type-specific layouts. A license type that
                // matches none of them leaves every field as it was.
                if (Product.LicenseType == null || string.IsNullOrEmpty(Product.LicenseType.Trim()))
                {
                    tbLicensedTo.Text = string.Empty;
                    tbLicenseType.Text = Properties.Resources.NoLicense;
                    tbLicenseDescription.Text = Properties.Resources.StartUsingEvaluationVersion;
                }
                else if (Product.IsEvalPeriodExpired)
                {
                    tbLicensedTo.Text = string.Empty;
                    tbLicenseType.Text = Product.LicenseDisplayName;
                    // The expiry message is built by joining resource strings around the license
                    // display name, with the viewing-rights note on a new line.
                    tbLicenseDescription.Text = Properties.Resources.TrialPeriodHasBeenExpired + Product.LicenseDisplayName + Properties.Resources.ContactOurSalesForMoreInformation + Environment.NewLine + Properties.Resources.DataIQWillBeAvailableWithOnlyViewingRights;
                }

                else if (Product.LicenseType == SALicenseTypes.PAYG_New ||
                        Product.LicenseType == SALicenseTypes.PAYG_Existing ||
                        Product.LicenseType == SALicenseTypes.ConsultingPAYG)
                {
                    // Pay-as-you-go and consulting pay-as-you-go licenses hide the remaining-days
                    // and consulting sections and show the maintenance grid.
                    RemainingGrid.Visibility = Visibility.Hidden;
                    ConsultingLicense.Visibility = Visibility.Hidden;
                    tbLicenseType.Text = Product.LicenseDisplayName;
                    tbLicensedTo.Text = Product.CustomerName;
                    tbLicenseDescription.Text = Product.LicenseDescription;
                    SoftwareMaintananceGrid.Visibility = Visibility.Visible;

                    // An empty expiry date shows Not Active in blue and hides the days-left label
                    // and its border; tbExpires receives the empty value.
                    if (string.IsNullOrEmpty(Product.MaintenanceExpiryDate))
                    {
                        tbExpires.Text = Product.MaintenanceExpiryDate;
                        tbMaintenance.Text = Properties.Resources.NotActive;
                        tbMaintenance.Foreground = Brushes.DarkBlue;
                        ExpireTextBlock.Text = Properties.Resources.DaysLeft;
                        ExpireTextBlock.Visibility = Visibility.Hidden;
                        ExpireBorder.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        // With a date present, the status is Expired in red or Active in green,
                        // and the days-left label and border are shown in both cases.
                        if (Product.IsMaintenanceExpired)
                        {
                            tbExpires.Text = Product.MaintenanceExpiryDate;
                            tbMaintenance.Text = Properties.Resources.Expired;
                            tbMaintenance.Foreground = Brushes.DarkRed;
                            ExpireTextBlock.Text = Properties.Resources.DaysLeft;
                            ExpireTextBlock.Visibility = Visibility.Visible;
                            ExpireBorder.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            tbExpires.Text = Product.MaintenanceExpiryDate;
                            tbMaintenance.Text = Properties.Resources.Active;
                            tbMaintenance.Foreground = Brushes.DarkGreen;
                            ExpireTextBlock.Text = Properties.Resources.DaysLeft;
                            ExpireTextBlock.Visibility = Visibility.Visible;
                            ExpireBorder.Visibility = Visibility.Visible;
                        }
                    }
                }
                else if (Product.LicenseType == SALicenseTypes.TRIAL)
                {
                    SoftwareMaintananceGrid.Visibility = Visibility.Hidden;
                    RemainingGrid.Visibility = Visibility.Visible;
                    tbLicenseType.Text = Product.LicenseDisplayName;
                    tbLicensedTo.Text = Product.CustomerName;
                    ValidFromTextBox.Text = Product.ValidFromDate;
                    ValidToTextBox.Text = Product.ValidUntilDate;
                    ConsultingLicense.Visibility = Visibility.Visible;
                    // Remaining days are the total period minus the current evaluation day; for
                    // example, a 30-day period on day 12 shows 18.
                    tbRemainingDays.Text = (evalTotalPeriod - evalNthDay).ToString();
                    
                    // Unlimited units show a fixed text; otherwise licensed sites minus sites in
                    // use is formatted into the resource string, e.g. 10 licensed and 7 used gives
                    // 3.
                    if (Product.UnlimitedUnitsPurchased)
                        tbRemainingData.Text = Properties.Resources.Unlimited;
                    else
                        tbRemainingData.Text = String.Format(Properties.Resources.SitesRemaining, (Product.LicensedUnitsSites - _statsManager.TotalSites).ToString());

                    if (!Product.IsEvalPeriodStarted)
                    {
                        tbLicenseDescription.Text = Product.LicenseDescription;
                    }

                    if (Product.IsEvalPeriodExpired)
                    {
                        tbLicenseDescription.Text = Properties.Resources.TrialPeriodHasBeenExpired + Product.LicenseDisplayName + Properties.Resources.ContactOurSalesForMoreInformation + Environment.NewLine + Properties.Resources.DataIQWillBeAvailableWithOnlyViewingRights;
                    }
                    else
                    {
                        tbLicenseDescription.Text = Product.LicenseDescription;
                    }
                }
                else if (Product.LicenseType == SALicenseTypes.AdminSAOffice)
                {
                    //Hide License Information for SA license
                    SoftwareMaintananceGrid.Visibility = Visibility.Hidden;
                    // The SA office layout shows the remaining grid but hides maintenance and
                    // consulting. The licensee is a fixed resource text, and the site count has no
                    // unlimited case.
                    RemainingGrid.Visibility = Visibility.Visible;
                    ConsultingLicense.Visibility = Visibility.Hidden;
                    tbLicensedTo.Text = Properties.Resources.SAOffice;
                    tbLicenseType.Text = Product.LicenseDisplayName;
                    tbLicenseDescription.Text = Product.LicenseDescription;
                    tbRemainingDays.Text = (evalTotalPeriod - evalNthDay).ToString();
                    tbRemainingData.Text = String.Format(Properties.Resources.SitesRemaining, (Product.LicensedUnitsSites - _statsManager.TotalSites).ToString());
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading Product values is shown in the license fields as a
                // system error with its message, instead of propagating out of the page.
                tbLicenseType.Text = Properties.Resources.SystemError;
                tbLicenseDescription.Text = ex.Message;
            }
        }

        #region Events

        private void helpPanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                ScrollViewer _scrollViewer = (ScrollViewer)sender;
                // Delta is positive when the wheel rolls away from the user, so subtracting it
                // scrolls up; a delta of 120 moves the offset 120 units toward the top. Handling
                // the tunnelling preview event stops nested controls from scrolling on their own.
                _scrollViewer.ScrollToVerticalOffset(_scrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                // A sender that is not a ScrollViewer makes the cast throw; the error is logged
                // here with an empty Guid and the page and method names.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "HelpPage", "helpPanel_PreviewMouseWheel", ex.Message);
            }
            return;
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            // The help file is looked up in the program folder shown on the page, whatever the
            // current working directory.
            try { Process.Start(System.IO.Path.Combine(Product.ProgramFilesPath, "DataIQ_DataIQ.chm")); } 
            catch (Exception ex) { LogService.ActiveLogWriter.WriteError(Guid.Empty, "HelpPage", "btnHelp_Click", ex.Message); }
            return;
        }

        private void tbContactUs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A new ContactUsPage is created and shown in the support frame on every click,
                // whichever state the panel is in.
                ContactUsPage _contactUsPage = new ContactUsPage();
                SupportFrame.Visibility = Visibility.Visible;
                SupportFrame.Navigate(_contactUsPage);

                // Toggles the support panel; both branches collapse the activation grid and
                // uncheck its toggle. A Hidden panel matches neither branch and stays as it is.
                if (SupportStackPanel.Visibility == Visibility.Collapsed)
                {
                    SupportStackPanel.Visibility = Visibility.Visible;
                    ProductActivationGrid.Visibility = Visibility.Collapsed;
                    tbProductActivation.IsChecked = false;
                }
                else if (SupportStackPanel.Visibility == Visibility.Visible)
                {
                    SupportStackPanel.Visibility = Visibility.Collapsed;
                    ProductActivationGrid.Visibility = Visibility.Collapsed;
                    tbProductActivation.IsChecked = false;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "HelpPage", "tbContactUs_Click", ex.Message);
            }
        }

        private void tbUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Opens the address with the system's default handler; failures are logged rather than
            // shown.
            try { Process.Start(@"http://www.product-vendor.example/downloadeval.aspx"); }
            catch (Exception ex) { LogService.ActiveLogWriter.WriteError(Guid.Empty, "HelpPage", "tbUpdate_Click", ex.Message); }
        }

        private void btChangeAppData_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btActivation_Click(object sender, RoutedEventArgs e)
        {
            // An empty password shows a prompt and returns before the manager is called.
            if (string.IsNullOrEmpty(tbActivation.Text))
            {
                tbLicenseActivationMessage.Text = Properties.Resources.PleaseEnterActivationPassword;
                return;
            }

            string ErrorMessage = "";
            // Failure is reported only through the ref string; an empty message after the call
            // counts as success.
            _licManager.Activate(tbActivation.Text, ref ErrorMessage);
            if (string.IsNullOrEmpty(ErrorMessage))
            {
                try
                {
                    tbLicenseActivationMessage.Text = Properties.Resources.ActivatedSuccessfully;
                    tbLicenseActivationMessage.Foreground = Brushes.Green;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                tbLicenseActivationMessage.Text = ErrorMessage;
                tbLicenseActivationMessage.Foreground = Brushes.Red;
            }

            // The display is reloaded after success or failure so it reflects the new license
            // state, and the input is cleared afterwards.
            LoadLicenseInformation();
            tbActivation.Text = "";
        }

        private void tbProductActivation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Mirrors the contact toggle: it opens or closes the activation grid, always
                // collapses the support panel and unchecks the contact toggle.
                if (ProductActivationGrid.Visibility == Visibility.Collapsed)
                {
                    ProductActivationGrid.Visibility = Visibility.Visible;
                    SupportStackPanel.Visibility = Visibility.Collapsed;
                    tbContactUs.IsChecked = false;
                }
                else if (ProductActivationGrid.Visibility == Visibility.Visible)
                {
                    ProductActivationGrid.Visibility = Visibility.Collapsed;
                    SupportStackPanel.Visibility = Visibility.Collapsed;
                    tbContactUs.IsChecked = false;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "HelpPage", "tbProductActivation_Click", ex.Message);
            }
        }

        #endregion
    }
}
