/*
 * Runs a dialog that takes a SharePoint list address, a sign-in profile and a password, signs in
 * with the chosen authentication mode and finds the list that the address points to. The
 * constructor builds two suggestion sources: saved profiles, and base addresses taken from browser
 * history. The text-changed and key handlers filter these into drop-downs. The Connect button
 * calls Validate, which checks the three fields and then calls ConnectSharePoint; that calls
 * Connect to get either cookies or a credential, builds a context from whichever is set and
 * matches the address to a list. The dialog closes with a true result only when a context, its web
 * and a list are all present, after which callers read TargetList, Context, UserName and
 * Authentication.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.Windows.Logging;
using Pelvera.Windows.Profile_Manager;
using System.Security;

namespace Metadata_Manager.Windows
{
    /// <summary>
    /// Interaction logic for ListConnectWindow.xaml
    /// </summary>
    public partial class ListConnectWindow : Window
    {
        /// <summary>
        /// Raw browser history entries, read once in the constructor.
        /// </summary>
        private List<string> _values = new List<string>();
        /// <summary>
        /// Base addresses (scheme and host, with the path removed) offered as URL suggestions, each
        /// kept once by the duplicate check in the constructor.
        /// </summary>
        private List<string> _getUrls = new List<string>();
        /// <summary>
        /// Set by Connect in the cookie-based modes; ConnectSharePoint builds the context from it
        /// whenever it is non-null.
        /// </summary>
        private CookieContainer Cookies;
        /// <summary>
        /// Set by modes 0 and 1; it is used to build the context only when Cookies is null.
        /// </summary>
        private ICredentials Credentials;
        /// <summary>
        /// The current Windows account first, then the saved profiles; this is the source for the
        /// profile drop-down.
        /// </summary>
        private List<string> _profilesList = new List<string>();
        private SPOnlineClaimsContext _spContext;
        /// <summary>
        /// Shown as the URL error tooltip by Validate when connecting fails; set by Connect or
        /// ConnectSharePoint.
        /// </summary>
        private string _connectionError = "";
        /// <summary>
        /// The list matched by the latest ConnectSharePoint call; reset to null at the start of
        /// each call.
        /// </summary>
        private SPListCache _targetList;
        /// <summary>
        /// Copied from the URL box at the start of ConnectSharePoint and read by Connect.
        /// </summary>
        private string _url = string.Empty;
        private string _userName = string.Empty;
        /// <summary>
        /// Captured by Connect and passed to SaveProfile together with _userName and
        /// _authentication.
        /// </summary>
        private string _password = string.Empty;
        private string _domainUserName = string.Empty;
        /// <summary>
        /// Stays -1 until Connect records the combo box index.
        /// </summary>
        private int _authentication = -1;
        private string _connectionType = "";
        public ListConnectWindow()
        {
            InitializeComponent();
            // Preselects the current Windows account. Window_Loaded then fills in the placeholder
            // password, so the first branch of UserCredentials applies unless the user changes
            // something.
            ProfileList.Text = Environment.UserDomainName + "\\" + Environment.UserName;
            ProfileList.SelectionStart = ProfileList.Text.Length;
            _profilesList.AddRange(exProfileManager.GetProfiles(false));
            // Saved profiles come first from the lookup, then the current account is moved to the
            // front of both the list and the drop-down.
            _profilesList.Insert(0, Environment.UserDomainName + "\\" + Environment.UserName);
            foreach (string entry in _profilesList)
            {
                ProfileComboBox.Items.Add(entry);
            }
            _values = IEHistory.GetHistory();
            foreach (string value in _values)
            {
                // Keeps only history entries whose text contains the HTTP or HTTPS marker
                // anywhere.
                if (value.Contains(UIStrings.HTTP) || value.Contains(UIStrings.HTTPS))
                {
                    string getURL = value.Substring(value.IndexOf('@') + 1);
                    Uri uri = new Uri(getURL);     
                    string removedLocalPath = uri.LocalPath == "/" ? getURL.TrimEnd('/') : getURL.Replace(uri.LocalPath, "");
                    // An address is skipped when an earlier entry already starts with it and goes on
                    // with '/', '?', '#' or nothing, so each host is suggested once and
                    // "http://intranet2" does not hide "http://intranet".
                    if (!_getUrls.Exists(i => i.StartsWith(removedLocalPath) && (i.Length == removedLocalPath.Length || "/?#".IndexOf(i[removedLocalPath.Length]) >= 0)))
                    {
                        _getUrls.Add(removedLocalPath);
                    }
                };
            }
        }


        private void btnCloseX_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Closes with true only after Validate succeeds and a context, its web and a matched list
        /// are all present. Any failure leaves the dialog open with the error icon that Validate
        /// set.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            if (await this.Validate() && _spContext != null && _spContext.Web != null && _targetList != null)
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// The list matched by the last ConnectSharePoint call, or null when no list matched.
        /// </summary>
        public SPListCache TargetList
        {
            get
            {
                return _targetList;
            }
        }

        /// <summary>
        /// The signed-in context of the list's web; set once Connect succeeds.
        /// </summary>
        public SPOnlineClaimsContext Context
        {
            get
            {
                return _spContext;
            }
        }

        /// <summary>
        /// The user signed in as ("domain\user" under Windows authentication).
        /// </summary>
        public string UserName
        {
            get
            {
                return _userName;
            }
        }

        /// <summary>
        /// The authentication mode chosen: 0 Windows, 1 forms-based, 2 Office 365, 3 web login.
        /// </summary>
        public int Authentication
        {
            get
            {
                // -1 until a connection has been attempted.
                return _authentication;
            }
        }

        /// <summary>
        /// Builds a new credential from the form on every read. ConnectSharePoint compares the
        /// result with CredentialCache.DefaultCredentials, which works because that property
        /// returns one shared instance.
        /// </summary>
        private ICredentials UserCredentials
        {
            get
            {
                string domainName = string.Empty;
                string userName = string.Empty;
                // Copies the typed text character by character into a SecureString for use in
                // NetworkCredential.
                System.Security.SecureString securePassword = new System.Security.SecureString();
                string password = PasswordTextBox.Password;
                for (int i = 0; i < password.Length; i++)
                {
                    char c = password[i];
                    securePassword.AppendChar(c);
                }
                int index = AuthenticationComboBox.SelectedIndex;
                // First branch: the profile text is the current Windows account (compared without
                // case) and the password box still holds the placeholder, so the process's own
                // identity is used.
                if (string.Equals(Environment.UserDomainName + "\\" + Environment.UserName, ProfileList.Text, StringComparison.InvariantCultureIgnoreCase) && string.Compare(UIStrings.DefaultCredentialsPassword, PasswordTextBox.Password, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return CredentialCache.DefaultCredentials;
                }
                else if (string.Compare(PasswordTextBox.Tag.ToString(), UIStrings.ProfileCredentialsPassword, StringComparison.InvariantCultureIgnoreCase) == 0 && string.Compare(UIStrings.DefaultCredentialsPassword, PasswordTextBox.Password, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    // Second branch: a profile was picked from the drop-down (marked by Tag) and
                    // the placeholder is unchanged, so the credential saved for that profile is
                    // looked up.
                    ICredentials credentials = exProfileManager.GetNetworkCredential(ProfileList.Text);
                    // If the lookup returns the default credentials, a credential is built from
                    // the profile's split user and domain names, with the password box's current
                    // text as the password. If the name cannot be split, the default credentials
                    // are used.
                    if (credentials == CredentialCache.DefaultCredentials)
                    {
                        if (exProfileManager.GetUserAndDomainName(ProfileList.Text.Trim(), out userName, out domainName))
                        {
                            return new NetworkCredential(userName, securePassword, domainName);
                        }
                        else
                        {
                            return CredentialCache.DefaultCredentials;
                        }
                    }
                    else
                    {
                        return credentials;
                    }
                }
                else
                {
                    // Third branch, for any typed password: the profile text is split into user
                    // and domain and paired with that password. If splitting fails, control falls
                    // through to the default credentials below.
                    if (exProfileManager.GetUserAndDomainName(ProfileList.Text.Trim(), out userName, out domainName))
                    {
                        return new NetworkCredential(userName, securePassword, domainName);
                    }
                }
                return CredentialCache.DefaultCredentials;
            }
            set
            {
                // Writes the Credentials field that Connect and ConnectSharePoint use; the getter
                // never reads it.
                Credentials = value;
            }
        }

        private void URLTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                TextBox textbox = (TextBox)sender;
                URLComboBox.IsDropDownOpen = true;
                URLComboBox.Items.Clear();
                if (textbox.Text == "")
                {
                    URLComboBox.IsDropDownOpen = false;
                    return;
                }

                foreach (string entry in _getUrls)
                {
                    if (entry.ToLower().Contains(textbox.Text.ToLower()))
                    {
                        URLComboBox.Items.Add(entry);
                    }
                }
                if (URLComboBox.Items.Count == 0)
                {
                    URLComboBox.IsDropDownOpen = false;
                }
                else
                {
                    URLComboBox.IsDropDownOpen = true;
                }

                // Queued at ContextIdle so it runs after the drop-down has opened, giving keyboard
                // focus back to the text box so typing can continue.
                Action setAction = new Action(() =>
                {
                    textbox.Focus();
                    FocusManager.SetFocusedElement(MainGrid, textbox);
                });
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, setAction);
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "URLTextBox_TextChanged call failed.", ex.Message);
            }
        }

        private void URLTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Down arrow moves into the suggestions and selects the first one. The move is
                // deferred until the key event has finished.
                if (e.Key == Key.Down)
                {
                    Action setAction = new Action(() =>
                    {
                        URLComboBox.Focus();
                        FocusManager.SetFocusedElement(MainGrid, URLComboBox);
                        URLComboBox.SelectedIndex = 0;
                    });
                    Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, setAction);
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "URLTextBox_KeyDown call failed.", ex.Message);
            }
        }

        private void URLComboBox_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                {
                    // Setting Text raises URLTextBox_TextChanged, which filters the suggestions
                    // again against the chosen address. If no item is selected, SelectedValue is
                    // null and the exception is caught and logged.
                    URLTextBox.Text = URLComboBox.SelectedValue.ToString();
                    URLTextBox.SelectionStart = URLTextBox.Text.Length;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "URLComboBox_KeyUp call failed.", ex.Message);
            }
        }

        private void ProfileComboBox_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                {
                    ProfileList.Text = ProfileComboBox.SelectedValue.ToString();
                    ProfileList.SelectionStart = ProfileList.Text.Length;
                    // Putting the placeholder back and marking Tag sends UserCredentials down its
                    // saved-profile branch for the chosen profile.
                    PasswordTextBox.Password = UIStrings.DefaultCredentialsPassword;
                    PasswordTextBox.Tag = UIStrings.ProfileCredentialsPassword;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "ProfileComboBox_KeyUp call failed.", ex.Message);
            }
        }

        private void ProfileList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
            // Same as the Down-arrow handling for URLs, applied to the profile drop-down.
            if (e.Key == Key.Down)
            {
                Action setAction = new Action(() =>
                {
                    ProfileComboBox.Focus();
                    FocusManager.SetFocusedElement(MainGrid, ProfileComboBox);
                    ProfileComboBox.SelectedIndex = 0;
                });
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, setAction);
            }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "ProfileList_PreviewKeyDown call failed.", ex.Message);
            }
        }

        /// <summary>
        /// Same filtering and focus handling as URLTextBox_TextChanged, applied to _profilesList.
        /// </summary>
        private void ProfileList_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                TextBox textbox = (TextBox)sender;
                ProfileComboBox.IsDropDownOpen = true;
                ProfileComboBox.Items.Clear();
                if (textbox.Text == "")
                {
                    ProfileComboBox.IsDropDownOpen = false;
                    return;
                }
                foreach (string entry in _profilesList)
                {
                    if (entry.ToLower().Contains(textbox.Text.ToLower()))
                    {
                        ProfileComboBox.Items.Add(entry);
                    }
                }
                if (ProfileComboBox.Items.Count == 0)
                {
                    ProfileComboBox.IsDropDownOpen = false;
                }
                else
                {
                    ProfileComboBox.IsDropDownOpen = true;
                }
                Action setAction = new Action(() =>
                {
                    textbox.Focus();
                    FocusManager.SetFocusedElement(MainGrid, textbox);
                });
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, setAction);
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "ProfileList_TextChanged call failed.", ex.Message);
            }
        }

        private void ProfileComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A click that does not land on an item's TextBlock leaves textblock null. The
                // exception that follows is caught and logged, and the fields stay as they were.
                TextBlock textblock = e.OriginalSource as TextBlock;
                ProfileList.Text = textblock.DataContext.ToString();
                ProfileList.SelectionStart = ProfileList.Text.Length;
                // As in ProfileComboBox_KeyUp, this makes the saved credential for the clicked
                // profile apply.
                PasswordTextBox.Password = UIStrings.DefaultCredentialsPassword;
                PasswordTextBox.Tag = UIStrings.ProfileCredentialsPassword;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "ProfileComboBox_PreviewMouseLeftButtonDown call failed.", ex.Message);
            }
        }

        private void URLComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Items are added as strings, so the clicked TextBlock's DataContext is the
                // suggested address.
                TextBlock textblock = e.OriginalSource as TextBlock;                                            
                URLTextBox.Text = textblock.DataContext.ToString();
                URLTextBox.SelectionStart = URLTextBox.Text.Length;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "URLComboBox_PreviewMouseLeftButtonDown call failed.", ex.Message);
            }
        }

        /// <summary>
        /// Checks URL, profile and password in that order, stops at the first empty one and shows
        /// its icon and tooltip. The profile and password checks ignore surrounding whitespace.
        /// Returns false on every failure path, including a logged exception.
        /// </summary>
        public async Task<bool> Validate()
        {
            bool result = false;
            try
            {
                if (string.IsNullOrEmpty(URLTextBox.Text))
                {
                    URLError.Visibility = Visibility.Visible;
                    URLError.ToolTip = UIStrings.ValidateError2;
                    return result;
                }
                else  if (string.IsNullOrEmpty(ProfileList.Text.Trim()))
                {
                    ProfileError.Visibility = Visibility.Visible;
                    ProfileError.ToolTip = UIStrings.Warning11;
                    return result;
                }
                else if (string.IsNullOrEmpty(PasswordTextBox.Password.Trim()))
                {
                    PasswordError.Visibility = Visibility.Visible;
                    PasswordError.ToolTip = UIStrings.Warning12;
                    return result;
                }
                else
                { 
                    ProgressGrid.Visibility = Visibility.Visible;
                    // The progress grid stays visible while the connection attempt runs.
                    result = await ConnectSharePoint();
                    if (!result)
                    {
                        URLError.Visibility = Visibility.Visible;
                        URLError.ToolTip = _connectionError;
                        result = false;
                    }
                    ProgressGrid.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "Validate call failed.", ex.Message);
            }
            return result;
        }

        private async Task<bool> Connect()
        {
            // Clears the cookies and credential from any earlier attempt so that a stale value
            // cannot pick the wrong context route in ConnectSharePoint.
            Cookies = null;
            Credentials = null;
            bool Result = false;
            try
            {
                int authenticationMode = this.AuthenticationComboBox.SelectedIndex;
                // Recorded before branching, so Authentication shows the attempted mode even when
                // the attempt fails.
                _authentication = authenticationMode;
                // Office 365: cookies come from the claims helper, and the mode succeeds only if
                // the credential has a non-empty user name.
                if (authenticationMode == 2)
                {
                    NetworkCredential UserCredential = (NetworkCredential)UserCredentials;
                    MsOnlineClaimsHelper msOnlineClaimsHelper = new MsOnlineClaimsHelper(_url, UserCredential.UserName, UserCredential.Password);
                    Cookies = msOnlineClaimsHelper.CookieContainer;
                    _userName = UserCredential.UserName;
                    _password = UserCredential.Password;
                    if (UserCredential.UserName != "")
                    {
                        Result = true;
                    }
                }
                else if (authenticationMode == 1)
                {
                    // Forms-based: one cookie is fetched for the credential and placed in a new
                    // container. The credential is also kept, but ConnectSharePoint uses the
                    // cookies because they are non-null.
                    Cookie cookie = SPOnlineClaimsContext.GetCookie(this._url, SPAuthenticationMode.Online, UserCredentials);
                    Cookies = new CookieContainer();
                    Cookies.Add(cookie);
                    NetworkCredential sCredentials = (NetworkCredential)UserCredentials;
                    _userName = sCredentials.UserName;
                    _password = sCredentials.Password;
                    Credentials = sCredentials;
                    Result = true;
                }
                else if (authenticationMode == 0)
                {
                    NetworkCredential sCredentials = (NetworkCredential)UserCredentials;
                    _userName = String.Format("{0}\\{1}",sCredentials.Domain,sCredentials.UserName);
                    _password = sCredentials.Password;
                    Credentials = sCredentials;
                    Result = true;
                }
                else
                {
                    // Any other index, including 3 (web login) and -1 when nothing is selected,
                    // asks SPOnlineClaimsContext for cookies. Success depends only on getting a
                    // non-null container.
                    this.Cookies = await SPOnlineClaimsContext.GetCookiesAsync(_url,true);
                    if (Cookies != null)
                    {
                        Result = true;
                    }
                }
               
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "Connect call failed.", ex.Message);
                // The exception text becomes the tooltip that Validate shows.
                _connectionError = ex.Message;
                Result = false;
            }
          
            return Result;
        }

        private async Task<bool> ConnectSharePoint()
        {
            bool result = true;
            try
            {
                // The raw box text is used for signing in, while the list match below uses trimmed
                // and decoded text.
                _url = URLTextBox.Text;
                // A list found by an earlier attempt must not stand in for this one.
                _targetList = null;
                if (await Connect())
                {
                    if (Cookies != null)
                    {
                        // Cookies take precedence; the credential route is used only when no
                        // cookies were produced.
                        _spContext = await SPOnlineClaimsContext.CreateContextAsync(_url, Cookies);
                    }
                    else
                    {
                        _spContext = await SPOnlineClaimsContext.CreateContextAsync(_url, Credentials);
                    }
                    // An empty web title counts as a failed connection, not as success.
                    if (_spContext == null || _spContext.Web == null || string.IsNullOrEmpty(_spContext.Web.Title))
                    {
                        _connectionError = String.Format(Pelvera.BrivoLix.Windows.Metadata_Manager_Help.ErrorMessages.VerifyConnection, _url);
                        result = false;
                    }
                    else
                    {
                        foreach (var list in await _spContext.Web.Lists)
                        {
                            string listUrl = await list.AbsoluteUrl;
                            string targetUrl = HttpUtility.UrlDecode(URLTextBox.Text.Trim().TrimEnd('/'));
                            // A prefix match up to a '/' lets a view or item address select its
                            // list: ".../Lists/Tasks/AllItems.aspx" starts with ".../Lists/Tasks/",
                            // while ".../Lists/Tasks2" does not. The first list in enumeration
                            // order that matches wins.
                            if (string.Equals(listUrl, targetUrl, StringComparison.InvariantCultureIgnoreCase) || targetUrl.StartsWith(listUrl + "/", StringComparison.InvariantCultureIgnoreCase))
                            {
                                _targetList = list;
                                break;
                            }
                        }
                        if (_targetList == null)
                        {
                            // A working sign-in whose address matches no list still fails, with
                            // the same verify-connection message.
                            _connectionError = String.Format(Pelvera.BrivoLix.Windows.Metadata_Manager_Help.ErrorMessages.VerifyConnection, _url);
                            result = false;
                        }
                        else if (_authentication != 3 && UserCredentials != CredentialCache.DefaultCredentials)
                        {
                            // Core.exe reads the credential back under the user name it is given.
                            exProfileManager.SaveProfile(_userName, _password, _authentication);
                        }
                    }
                }
                else
                {
                    // Sign-in failed (Connect logs any exception), so the dialog stays open.
                    result = false;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "ConnectSharePoint call failed.", ex.Message);
                // Replaces any earlier message with a generic one, and clears the context so that
                // Button_Click cannot accept it.
                _connectionError = string.Format("Ensure that '{0}' is a valid SharePoint list URL and requires access.", _url);
                _spContext = null;
                result = false;
            }
            return result;
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sets the initial placeholder and profile Tag. Together with the current account
                // preselected in the constructor, this makes UserCredentials start on its
                // default-identity branch.
                PasswordTextBox.Password = UIStrings.DefaultCredentialsPassword;
                PasswordTextBox.Tag = UIStrings.ProfileCredentialsPassword;
                Action setAction = new Action(() =>
                {
                    // Focuses the URL box once the window is idle, after it has loaded.
                    URLTextBox.Focus();
                    FocusManager.SetFocusedElement(MainGrid, URLTextBox);
                });
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, setAction);
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "Window_Loaded call failed.", ex.Message);
            }
        }
    }
}
